-- Activation codes (ACs) and the products they license (012 LicenseManagementModule).
-- Status is 008 PRState: 0 activated, 1 activated in grace, 2 expired, 3 not activated, 4 maintenance expired.
CREATE TABLE tb_ACInfo (
    AC char(31) NOT NULL PRIMARY KEY,
    Status int NOT NULL,
    Type bit NOT NULL,                 -- 1 full, 0 trial (008 enACKeyType)
    ExpiredDate datetime NOT NULL,
    SeatCount int NOT NULL DEFAULT 0,
    Note nvarchar(64) NULL
)
GO
-- The managed products (entities) and the AC each one uses; IsRegistered 0: the product left, its row is unused.
CREATE TABLE tb_EntityLicense (
    EntityID char(36) NOT NULL PRIMARY KEY,
    EntityName nvarchar(256) NOT NULL,
    ProductType int NOT NULL,
    ProductVersion nvarchar(32) NOT NULL,
    AC char(31) NOT NULL,
    State int NOT NULL,
    Description nvarchar(256) NULL,
    ExpiredDate datetime NOT NULL,
    IsRegistered bit NOT NULL DEFAULT 1
)
GO
-- The ACs with the count of products using each, by AC; @IsExpired = 1 hides those past their expiry date.
-- Every console account sees every AC here (@UserGuid is not used).
CREATE PROCEDURE sp_GetACListInfo @UserGuid char(36), @asc bit, @IsExpired bit AS
SELECT a.AC, CAST((SELECT COUNT(*) FROM tb_EntityLicense e WHERE e.AC = a.AC) AS int) AS Products,
       a.Status, a.Type, a.ExpiredDate, a.SeatCount, a.Note
FROM tb_ACInfo a
WHERE @IsExpired = 0 OR a.ExpiredDate >= GETDATE()
ORDER BY CASE WHEN @asc = 1 THEN a.AC END ASC, CASE WHEN @asc = 0 THEN a.AC END DESC
GO
CREATE PROCEDURE sp_QueryACDetailInformation @AC varchar(31) AS
SELECT EntityName, ProductType, ProductVersion, State, Description, ExpiredDate
FROM tb_EntityLicense WHERE AC = @AC ORDER BY EntityName
GO
-- Drops the unused product rows of an AC, then gives how many products still use it.
CREATE PROCEDURE sp_DeleteUnusedEntityForLicense @AC varchar(31) AS
DELETE FROM tb_EntityLicense WHERE AC = @AC AND IsRegistered = 0
SELECT CAST(COUNT(*) AS int) FROM tb_EntityLicense WHERE AC = @AC
GO
