-- AD user sync (014 ADUserSyncScheduler): the users and proxy mails of the last sync, bulk-copied.
-- The proxy mail tables come in two copies: the one in use (tb_AD_TableInUse) and the one being filled.
CREATE TABLE tb_AD_AllUserTmp (
    DN nvarchar(1024) NOT NULL,
    ObjGUID varchar(64) NOT NULL,
    Domain nvarchar(256) NULL,
    SAMAccountName nvarchar(256) NULL,
    Type varchar(2) NULL,
    ManagerDN nvarchar(1024) NULL
)
GO
CREATE TABLE tb_AD_ProxyMail_A (GUID varchar(64) NOT NULL, Type int NOT NULL, Mail nvarchar(512) NOT NULL)
GO
CREATE TABLE tb_AD_ProxyMail_B (GUID varchar(64) NOT NULL, Type int NOT NULL, Mail nvarchar(512) NOT NULL)
GO
CREATE TABLE tb_AD_TableInUse (InUse char(1) NOT NULL)
GO
INSERT INTO tb_AD_TableInUse (InUse) VALUES ('A')
GO
-- Empties the tables that the next sync fills; tells which proxy mail table is in use.
CREATE PROCEDURE sp_AD_CleanTables
    @OUT_TABLE_IN_USE char(1) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    SELECT TOP 1 @OUT_TABLE_IN_USE = InUse FROM tb_AD_TableInUse
    DELETE FROM tb_AD_AllUserTmp
    IF @OUT_TABLE_IN_USE = 'A'
        DELETE FROM tb_AD_ProxyMail_B
    ELSE
        DELETE FROM tb_AD_ProxyMail_A
    RETURN 0
END
GO
