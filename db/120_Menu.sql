-- The console's menu (synced at start by MenuListDatabaseWrapper) and each user's favourite links
-- (010 MenuFavriteWrapper). The procedures return 0, or -1 for an invalid parameter.
CREATE TABLE tb_MenuList (
    MenuID varchar(10) NOT NULL PRIMARY KEY,
    ParentMenuID varchar(10) NULL,
    MenuName nvarchar(256) NOT NULL,
    MenuURL nvarchar(512) NULL,
    HelpURL nvarchar(512) NULL,
    MenuOrder int NOT NULL DEFAULT 0
)
GO
CREATE TABLE tb_UserFavoriteMenu (
    UserID uniqueidentifier NOT NULL,
    MenuID varchar(10) NOT NULL,
    AddedTime datetime NOT NULL DEFAULT (GETDATE()),
    PRIMARY KEY (UserID, MenuID)
)
GO
CREATE PROCEDURE sp_UserFavorite_GetMenu
    @userID uniqueidentifier,
    @parentMenuId varchar(10),
    @menuId varchar(10) = NULL
AS
BEGIN
    SET NOCOUNT ON
    IF NOT EXISTS (SELECT * FROM tb_MenuList WHERE MenuID = @parentMenuId)
        RETURN -1
    SELECT m.MenuID, m.ParentMenuID, m.MenuName, m.MenuURL,
           CASE WHEN f.MenuID IS NULL THEN 0 ELSE 1 END AS IsFavorite
    FROM tb_MenuList m
    LEFT JOIN tb_UserFavoriteMenu f ON f.MenuID = m.MenuID AND f.UserID = @userID
    WHERE m.ParentMenuID = @parentMenuId AND (@menuId IS NULL OR m.MenuID = @menuId)
    ORDER BY m.MenuOrder, m.MenuID
    RETURN 0
END
GO
CREATE PROCEDURE sp_UserFavorite_GetHelp
    @userID uniqueidentifier,
    @menuId varchar(10)
AS
BEGIN
    SET NOCOUNT ON
    IF NOT EXISTS (SELECT * FROM tb_MenuList WHERE MenuID = @menuId)
        RETURN -1
    SELECT MenuID, MenuName, HelpURL FROM tb_MenuList WHERE MenuID = @menuId
    RETURN 0
END
GO
CREATE PROCEDURE sp_UserFavorite_GetFavoriteMenu
    @userID uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON
    SELECT m.MenuID, m.ParentMenuID, m.MenuName, m.MenuURL
    FROM tb_UserFavoriteMenu f
    JOIN tb_MenuList m ON m.MenuID = f.MenuID
    WHERE f.UserID = @userID
    ORDER BY f.AddedTime, m.MenuID
    RETURN 0
END
GO
CREATE PROCEDURE sp_UserFavorite_AddLink
    @userID uniqueidentifier,
    @menuId varchar(10)
AS
BEGIN
    SET NOCOUNT ON
    IF NOT EXISTS (SELECT * FROM tb_MenuList WHERE MenuID = @menuId)
        RETURN -1
    IF NOT EXISTS (SELECT * FROM tb_UserFavoriteMenu WHERE UserID = @userID AND MenuID = @menuId)
        INSERT INTO tb_UserFavoriteMenu (UserID, MenuID) VALUES (@userID, @menuId)
    RETURN 0
END
GO
CREATE PROCEDURE sp_UserFavorite_DeleteLink
    @userID uniqueidentifier,
    @menuId varchar(10)
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM tb_UserFavoriteMenu WHERE UserID = @userID AND MenuID = @menuId
    IF @@ROWCOUNT = 0
        RETURN -1
    RETURN 0
END
GO
