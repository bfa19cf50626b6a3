-- Accounts of the console (017 membership provider, 025 role provider): users (Type 1) and roles (Type 2)
-- in tb_Account; a user's own data in tb_UserInfo; users in roles in tb_AccountRelation; a role's menus in
-- tb_AccountMenuRelation. Category: 1 root, 2 system, 3 AD, 4 local (008 AccountCategoryType).
CREATE TABLE tb_Account (
    Guid char(36) NOT NULL PRIMARY KEY,
    ID nvarchar(64) NOT NULL,
    DisplayName nvarchar(256) NOT NULL DEFAULT '',
    CreatorGuid char(36) NULL,
    CMGuid char(36) NULL,
    Category int NOT NULL,
    Type int NOT NULL,
    CreateTime datetime NULL
)
GO
CREATE TABLE tb_UserInfo (
    UserGuid char(36) NOT NULL PRIMARY KEY,
    Password nvarchar(256) NOT NULL DEFAULT '',
    MailAddress nvarchar(256) NOT NULL DEFAULT '',
    PagerNumber nvarchar(256) NOT NULL DEFAULT '',
    PhoneNumber nvarchar(256) NOT NULL DEFAULT '',
    MSN nvarchar(256) NOT NULL DEFAULT '',
    Domain nvarchar(256) NOT NULL DEFAULT '',
    ObjectGuid nvarchar(256) NOT NULL DEFAULT '',
    BaseDN nvarchar(256) NOT NULL DEFAULT '',
    IsActivate bit NOT NULL DEFAULT 1,
    LastLoginTime datetime NULL
)
GO
CREATE TABLE tb_AccountRelation (
    AccountGuid char(36) NOT NULL,
    GroupGuid char(36) NOT NULL,
    PRIMARY KEY (AccountGuid, GroupGuid)
)
GO
CREATE TABLE tb_AccountMenuRelation (
    accguid char(36) NOT NULL,
    menuid varchar(10) NOT NULL,
    PRIMARY KEY (accguid, menuid)
)
GO
-- Login tokens of the sessions that the CALLEDOR server knows (CALLEDOR_MembershipUser.UnRegisterLoginToken).
CREATE TABLE tb_SessionData (
    LoginToken nvarchar(512) NOT NULL PRIMARY KEY,
    UserGuid char(36) NULL,
    LoginTime datetime NULL
)
GO
-- One row per user and role, columns in the order 017 reads them; strings are never NULL.
CREATE VIEW v_UserInfo AS
SELECT a.ID AS UserName, r.ID AS RoleName, a.Guid AS UserGuid, u.Domain AS DomainName, a.DisplayName AS FullName,
       u.Password AS [Password], u.MailAddress, u.PagerNumber, u.PhoneNumber, u.MSN, u.LastLoginTime, u.IsActivate,
       a.CreateTime, a.CreatorGuid, a.CMGuid, a.Category, u.ObjectGuid, u.BaseDN
FROM tb_Account a
JOIN tb_UserInfo u ON u.UserGuid = a.Guid
LEFT JOIN tb_AccountRelation ar ON ar.AccountGuid = a.Guid
LEFT JOIN tb_Account r ON r.Guid = ar.GroupGuid AND r.Type = 2
WHERE a.Type = 1
GO
CREATE VIEW v_UsersInRoles AS
SELECT u.ID AS Username, r.ID AS RoleName, r.Guid AS RoleGuid
FROM tb_AccountRelation ar
JOIN tb_Account u ON u.Guid = ar.AccountGuid AND u.Type = 1
JOIN tb_Account r ON r.Guid = ar.GroupGuid AND r.Type = 2
GO
-- 0: created; 1: an account of that name and type exists.
CREATE PROCEDURE sp_InsertNewUser
    @ID nvarchar(64), @Type int, @Category int, @DisplayName nvarchar(256), @CreateTime datetime,
    @CreatorGuid char(36), @CMGuid char(36), @Password nvarchar(256), @MailAddress nvarchar(256),
    @PagerNumber nvarchar(256), @PhoneNumber nvarchar(256), @MSN nvarchar(256), @IsActivate bit
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @Guid char(36)
    IF EXISTS (SELECT * FROM tb_Account WHERE ID = @ID AND Type = @Type)
        RETURN 1
    SET @Guid = NEWID()
    INSERT INTO tb_Account (Guid, ID, DisplayName, CreatorGuid, CMGuid, Category, Type, CreateTime)
    VALUES (@Guid, @ID, ISNULL(@DisplayName, ''), @CreatorGuid, @CMGuid, @Category, @Type, @CreateTime)
    INSERT INTO tb_UserInfo (UserGuid, Password, MailAddress, PagerNumber, PhoneNumber, MSN, IsActivate)
    VALUES (@Guid, ISNULL(@Password, ''), ISNULL(@MailAddress, ''), ISNULL(@PagerNumber, ''), ISNULL(@PhoneNumber, ''), ISNULL(@MSN, ''), @IsActivate)
    RETURN 0
END
GO
CREATE PROCEDURE sp_InsertADUser
    @ID nvarchar(64), @Type int, @Category int, @DisplayName nvarchar(256), @CreateTime datetime,
    @CreatorGuid char(36), @CMGuid char(36), @IsActivate bit, @ObjectGuid nvarchar(256),
    @Domain nvarchar(256), @BaseDN nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @Guid char(36)
    IF EXISTS (SELECT * FROM tb_Account WHERE ID = @ID AND Type = @Type)
        RETURN 1
    SET @Guid = NEWID()
    INSERT INTO tb_Account (Guid, ID, DisplayName, CreatorGuid, CMGuid, Category, Type, CreateTime)
    VALUES (@Guid, @ID, ISNULL(@DisplayName, ''), @CreatorGuid, @CMGuid, @Category, @Type, @CreateTime)
    INSERT INTO tb_UserInfo (UserGuid, Domain, ObjectGuid, BaseDN, IsActivate)
    VALUES (@Guid, ISNULL(@Domain, ''), ISNULL(@ObjectGuid, ''), ISNULL(@BaseDN, ''), @IsActivate)
    RETURN 0
END
GO
CREATE PROCEDURE sp_DeleteUserAccount
    @UserGuid char(36)
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM tb_AccountRelation WHERE AccountGuid = @UserGuid
    DELETE FROM tb_UserInfo WHERE UserGuid = @UserGuid
    DELETE FROM tb_Account WHERE Guid = @UserGuid AND Type = 1
    RETURN 0
END
GO
CREATE PROCEDURE sp_UpdateUserInfo
    @UserGuid char(36), @FullName nvarchar(64), @PWD nvarchar(256), @MailAddress nvarchar(256),
    @PhoneNumber nvarchar(256), @PageNumber nvarchar(256), @MSN nvarchar(256), @IsEnable bit
AS
BEGIN
    SET NOCOUNT ON
    UPDATE tb_Account SET DisplayName = ISNULL(@FullName, '') WHERE Guid = @UserGuid
    UPDATE tb_UserInfo SET Password = ISNULL(@PWD, ''), MailAddress = ISNULL(@MailAddress, ''), PhoneNumber = ISNULL(@PhoneNumber, ''),
           PagerNumber = ISNULL(@PageNumber, ''), MSN = ISNULL(@MSN, ''), IsActivate = @IsEnable
    WHERE UserGuid = @UserGuid
    RETURN 0
END
GO
CREATE PROCEDURE sp_UpdateUserInfoWithoutPwd
    @UserGuid char(36), @FullName nvarchar(64), @MailAddress nvarchar(256),
    @PhoneNumber nvarchar(256), @PageNumber nvarchar(256), @MSN nvarchar(256), @IsEnable bit
AS
BEGIN
    SET NOCOUNT ON
    UPDATE tb_Account SET DisplayName = ISNULL(@FullName, '') WHERE Guid = @UserGuid
    UPDATE tb_UserInfo SET MailAddress = ISNULL(@MailAddress, ''), PhoneNumber = ISNULL(@PhoneNumber, ''),
           PagerNumber = ISNULL(@PageNumber, ''), MSN = ISNULL(@MSN, ''), IsActivate = @IsEnable
    WHERE UserGuid = @UserGuid
    RETURN 0
END
GO
-- Enables or disables a user account.
CREATE PROCEDURE sp_ActivateAccount
    @AccountID nvarchar(64), @IsActivate bit
AS
BEGIN
    SET NOCOUNT ON
    UPDATE tb_UserInfo SET IsActivate = @IsActivate
    WHERE UserGuid IN (SELECT Guid FROM tb_Account WHERE ID = @AccountID AND Type = 1)
    RETURN 0
END
GO
-- 0: added; 1: no such account; 2: no such role; 3: already in the role.
CREATE PROCEDURE sp_InsertUserInRole
    @Username nvarchar(64), @Rolename nvarchar(64)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @UserGuid char(36)
    DECLARE @RoleGuid char(36)
    SELECT @UserGuid = Guid FROM tb_Account WHERE ID = @Username AND Type = 1
    IF @UserGuid IS NULL
        RETURN 1
    SELECT @RoleGuid = Guid FROM tb_Account WHERE ID = @Rolename AND Type = 2
    IF @RoleGuid IS NULL
        RETURN 2
    IF EXISTS (SELECT * FROM tb_AccountRelation WHERE AccountGuid = @UserGuid AND GroupGuid = @RoleGuid)
        RETURN 3
    INSERT INTO tb_AccountRelation (AccountGuid, GroupGuid) VALUES (@UserGuid, @RoleGuid)
    RETURN 0
END
GO
-- 0: removed; 1: the user is not in the role.
CREATE PROCEDURE sp_RemoveUserFromRole
    @Username nvarchar(64), @Rolename nvarchar(64)
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM tb_AccountRelation
    WHERE AccountGuid IN (SELECT Guid FROM tb_Account WHERE ID = @Username AND Type = 1)
      AND GroupGuid IN (SELECT Guid FROM tb_Account WHERE ID = @Rolename AND Type = 2)
    IF @@ROWCOUNT = 0
        RETURN 1
    RETURN 0
END
GO
-- A new role (account type).
CREATE PROCEDURE sp_InsertNewAccountType
    @ID nvarchar(64), @Type int, @Category int, @DisplayName nvarchar(256), @CreateTime datetime,
    @CreatorGuid char(36), @CMGuid char(36)
AS
BEGIN
    SET NOCOUNT ON
    IF EXISTS (SELECT * FROM tb_Account WHERE ID = @ID AND Type = @Type)
        RETURN 1
    INSERT INTO tb_Account (Guid, ID, DisplayName, CreatorGuid, CMGuid, Category, Type, CreateTime)
    VALUES (NEWID(), @ID, ISNULL(@DisplayName, ''), @CreatorGuid, @CMGuid, @Category, @Type, @CreateTime)
    RETURN 0
END
GO
-- 0: deleted; 1: no such role; 2: users are in the role.
CREATE PROCEDURE sp_DeleteRole
    @RoleGuid char(36)
AS
BEGIN
    SET NOCOUNT ON
    IF NOT EXISTS (SELECT * FROM tb_Account WHERE Guid = @RoleGuid AND Type = 2)
        RETURN 1
    IF EXISTS (SELECT * FROM tb_AccountRelation WHERE GroupGuid = @RoleGuid)
        RETURN 2
    DELETE FROM tb_AccountMenuRelation WHERE accguid = @RoleGuid
    DELETE FROM tb_Account WHERE Guid = @RoleGuid
    RETURN 0
END
GO
-- The administrator of a new console: root (password "calledor", kept as its MD5) in the role _SuperUsers.
INSERT INTO tb_Account (Guid, ID, DisplayName, CreatorGuid, CMGuid, Category, Type, CreateTime)
VALUES ('5D8F0C6E-3B2A-4C1D-9E7F-0A1B2C3D4E5F', '_SuperUsers', 'Super users', NULL, NULL, 2, 2, GETDATE())
GO
INSERT INTO tb_Account (Guid, ID, DisplayName, CreatorGuid, CMGuid, Category, Type, CreateTime)
VALUES ('C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C', 'root', 'Administrator', NULL, NULL, 1, 1, GETDATE())
GO
INSERT INTO tb_UserInfo (UserGuid, Password, IsActivate)
VALUES ('C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C', '73dca53c93f59f7e2962f98c862e3a0f', 1)
GO
INSERT INTO tb_AccountRelation (AccountGuid, GroupGuid)
VALUES ('C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C', '5D8F0C6E-3B2A-4C1D-9E7F-0A1B2C3D4E5F')
GO
