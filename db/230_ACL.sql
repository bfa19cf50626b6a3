-- The product tree and who may reach what (001 ACLProvider). The tree is a nested set: a node's subtree is
-- the nodes whose LeftIndex lies between its LeftIndex and RightIndex. Type is 008 TreeEntityType
-- (1 folder, 2 widget/product, 3 agent group, 4 agent, 6 system node); tb_SystemNode.Type is SystemNodeType (1 root).
-- An account reaches the nodes it has a tb_AccountResourceRelation row for, with their subtrees; Permission is a
-- set of 008 ResourcePermission flags (1 create, 2 edit, 4 view, 8 delete, 16 transfer).
CREATE TABLE tb_TreeNode (
    Guid char(36) NOT NULL PRIMARY KEY,
    Type int NOT NULL,
    DisplayName nvarchar(256) NOT NULL,
    ParentGuid char(36) NULL,
    IconName nvarchar(256) NOT NULL DEFAULT '',
    LeftIndex bigint NOT NULL,
    RightIndex bigint NOT NULL,
    ProductType int NULL,
    ProductVersion varchar(19) NULL
)
GO
CREATE TABLE tb_SystemNode (
    Guid char(36) NOT NULL PRIMARY KEY,
    Type int NOT NULL
)
GO
CREATE TABLE tb_AccountResourceRelation (
    AccountGuid char(36) NOT NULL,
    ResourceGuid char(36) NOT NULL,
    Permission int NOT NULL,
    PRIMARY KEY (AccountGuid, ResourceGuid)
)
GO
-- The nodes an account reaches with all the given permission flags, each once.
CREATE FUNCTION fn_ACL_AccessibleNodes (@UserGuid varchar(36), @Permission int) RETURNS TABLE AS RETURN (
    SELECT n.Guid, n.Type, n.DisplayName, n.ParentGuid, n.IconName, n.LeftIndex, n.RightIndex, n.ProductType, n.ProductVersion
    FROM tb_TreeNode n
    WHERE EXISTS (SELECT 1 FROM tb_AccountResourceRelation r JOIN tb_TreeNode a ON a.Guid = r.ResourceGuid
                  WHERE r.AccountGuid = @UserGuid AND (r.Permission & @Permission) = @Permission
                    AND n.LeftIndex BETWEEN a.LeftIndex AND a.RightIndex)
)
GO
-- The widget (product) nodes an account reaches.
CREATE FUNCTION fn_ACL_GetAccessibleNodesWidget (@UserGuid char(36)) RETURNS TABLE AS RETURN (
    SELECT * FROM fn_ACL_AccessibleNodes(@UserGuid, 0) WHERE Type = 2
)
GO
CREATE PROCEDURE sp_aclQueryAccessGuidListbyUserGuid @strUserGuid varchar(36), @iPermission int AS
SELECT Guid FROM fn_ACL_AccessibleNodes(@strUserGuid, @iPermission) ORDER BY LeftIndex
GO
CREATE PROCEDURE sp_aclQueryDetailedAccessGuidListbyUserGuid @strUserGuid varchar(36), @iPermission int AS
SELECT * FROM fn_ACL_AccessibleNodes(@strUserGuid, @iPermission) ORDER BY LeftIndex
GO
CREATE PROCEDURE sp_aclQueryDetailedChildGuidListbyParentGuidUserGuid @UserGuid varchar(36), @ParentGuid varchar(36) AS
SELECT * FROM fn_ACL_AccessibleNodes(@UserGuid, 0) WHERE ParentGuid = @ParentGuid ORDER BY LeftIndex
GO
CREATE PROCEDURE sp_aclQueryDirectChildGuidListbyParentGuidUserGuid @ParentGuid varchar(36), @UserGuid varchar(36), @Permission int AS
SELECT * FROM fn_ACL_AccessibleNodes(@UserGuid, @Permission) WHERE ParentGuid = @ParentGuid ORDER BY LeftIndex
GO
-- @iFilterType is 008 NodeFilterType: OSCEDomain (1) or Domain (8) leaves out agent groups, OSCEClient (2) or Client (16) agents.
CREATE PROCEDURE sp_aclQueryDetailedProductInfoAccessGuidListbyUserGuidWthFilter @strUserGuid varchar(36), @iPermission int, @iFilterType int AS
SELECT * FROM fn_ACL_AccessibleNodes(@strUserGuid, @iPermission)
WHERE NOT (Type = 3 AND (@iFilterType & 9) <> 0) AND NOT (Type = 4 AND (@iFilterType & 18) <> 0)
ORDER BY LeftIndex
GO
CREATE PROCEDURE sp_aclQueryProductTree @iFilterType int AS
SELECT * FROM tb_TreeNode
WHERE NOT (Type = 3 AND (@iFilterType & 9) <> 0) AND NOT (Type = 4 AND (@iFilterType & 18) <> 0)
ORDER BY LeftIndex
GO
CREATE PROCEDURE sp_aclQueryProductTreebyGuid @Guid char(36) AS
SELECT n.* FROM tb_TreeNode n JOIN tb_TreeNode t ON t.Guid = @Guid
WHERE n.LeftIndex BETWEEN t.LeftIndex AND t.RightIndex ORDER BY n.LeftIndex
GO
CREATE PROCEDURE sp_aclQuerySingleProductTreebyGuid @UserGuid char(36), @Guid char(36) AS
SELECT n.* FROM fn_ACL_AccessibleNodes(@UserGuid, 0) n JOIN tb_TreeNode t ON t.Guid = @Guid
WHERE n.LeftIndex BETWEEN t.LeftIndex AND t.RightIndex ORDER BY n.LeftIndex
GO
-- The topmost nodes that an account reaches: its own resources that lie under none of its other resources.
CREATE PROCEDURE sp_aclQueryProductTreeRootNodebyUserGuid @UserGuid char(36) AS
SELECT n.* FROM tb_TreeNode n JOIN tb_AccountResourceRelation r ON r.ResourceGuid = n.Guid AND r.AccountGuid = @UserGuid
WHERE NOT EXISTS (SELECT 1 FROM tb_TreeNode p JOIN tb_AccountResourceRelation q ON q.ResourceGuid = p.Guid AND q.AccountGuid = @UserGuid
                  WHERE p.LeftIndex < n.LeftIndex AND p.RightIndex > n.RightIndex)
ORDER BY n.LeftIndex
GO
CREATE PROCEDURE sp_aclQueryUniqueProductbyUserGuid @UserGuid char(36), @LeftIndex bigint, @RightIndex bigint AS
SELECT * FROM fn_ACL_AccessibleNodes(@UserGuid, 0) WHERE Type = 2 AND LeftIndex BETWEEN @LeftIndex AND @RightIndex ORDER BY LeftIndex
GO
CREATE PROCEDURE sp_aclQueryUniqueProductbyGuid @UserGuid char(36), @Guid char(36) AS
SELECT n.* FROM fn_ACL_AccessibleNodes(@UserGuid, 0) n JOIN tb_TreeNode t ON t.Guid = @Guid
WHERE n.Type = 2 AND n.LeftIndex BETWEEN t.LeftIndex AND t.RightIndex ORDER BY n.LeftIndex
GO
CREATE PROCEDURE sp_aclQueryProductInfobyGuid @Guid char(36) AS
SELECT Guid, Type, DisplayName, ParentGuid, IconName, ProductType, ProductVersion FROM tb_TreeNode WHERE Guid = @Guid
GO
CREATE PROCEDURE sp_aclQuerySystemNodeTable AS
SELECT s.Guid, s.Type, t.DisplayName, t.IconName FROM tb_SystemNode s JOIN tb_TreeNode t ON t.Guid = s.Guid ORDER BY t.LeftIndex
GO
-- A new node, as the last child of its parent (a new root when the parent is not in the tree).
CREATE PROCEDURE sp_ACL_DM_InsertTreeNode @Guid char(36), @Type int, @DisplayName nvarchar(256), @ParentGuid char(36), @IconName nvarchar(256) AS
DECLARE @right bigint
SELECT @right = RightIndex FROM tb_TreeNode WHERE Guid = @ParentGuid
IF @right IS NULL
    SELECT @right = ISNULL(MAX(RightIndex), 0) + 1 FROM tb_TreeNode
ELSE
BEGIN
    UPDATE tb_TreeNode SET LeftIndex = LeftIndex + 2 WHERE LeftIndex > @right
    UPDATE tb_TreeNode SET RightIndex = RightIndex + 2 WHERE RightIndex >= @right
END
INSERT INTO tb_TreeNode (Guid, Type, DisplayName, ParentGuid, IconName, LeftIndex, RightIndex)
VALUES (@Guid, @Type, @DisplayName, @ParentGuid, ISNULL(@IconName, ''), @right, @right + 1)
GO
CREATE PROCEDURE sp_aclEditTreeNode @Guid char(36), @DisplayName nvarchar(256) AS
UPDATE tb_TreeNode SET DisplayName = @DisplayName WHERE Guid = @Guid
GO
-- A node and its subtree leave the tree, with the permissions on them.
CREATE PROCEDURE sp_aclDeleteTreeNode @Guid char(36) AS
DECLARE @left bigint, @right bigint
SELECT @left = LeftIndex, @right = RightIndex FROM tb_TreeNode WHERE Guid = @Guid
DELETE FROM tb_AccountResourceRelation WHERE ResourceGuid IN (SELECT Guid FROM tb_TreeNode WHERE LeftIndex BETWEEN @left AND @right)
DELETE FROM tb_TreeNode WHERE LeftIndex BETWEEN @left AND @right
UPDATE tb_TreeNode SET LeftIndex = LeftIndex - (@right - @left + 1) WHERE LeftIndex > @right
UPDATE tb_TreeNode SET RightIndex = RightIndex - (@right - @left + 1) WHERE RightIndex > @right
GO
-- A node and its subtree move under a new parent, as its last child. Unless @PermissionKeep, the permissions
-- held on the moved nodes go: they are then reached through the new parent. A new parent that is not in the tree
-- is refused with an error, and the tree stays as it was.
CREATE PROCEDURE sp_aclDropTreeNode @Guid char(36), @NewParentGuid char(36), @AccountGuid char(36), @PermissionKeep bit AS
DECLARE @left bigint, @right bigint, @width bigint, @target bigint
IF NOT EXISTS (SELECT * FROM tb_TreeNode WHERE Guid = @NewParentGuid)
BEGIN
    RAISERROR('The new parent node is not in the tree.', 16, 1)
    RETURN 1
END
BEGIN TRANSACTION
SELECT @left = LeftIndex, @right = RightIndex FROM tb_TreeNode WHERE Guid = @Guid
SET @width = @right - @left + 1
IF @PermissionKeep = 0
    DELETE FROM tb_AccountResourceRelation WHERE ResourceGuid IN (SELECT Guid FROM tb_TreeNode WHERE LeftIndex BETWEEN @left AND @right)
UPDATE tb_TreeNode SET LeftIndex = -LeftIndex, RightIndex = -RightIndex WHERE LeftIndex BETWEEN @left AND @right
UPDATE tb_TreeNode SET LeftIndex = LeftIndex - @width WHERE LeftIndex > @right
UPDATE tb_TreeNode SET RightIndex = RightIndex - @width WHERE RightIndex > @right
SELECT @target = RightIndex FROM tb_TreeNode WHERE Guid = @NewParentGuid
UPDATE tb_TreeNode SET LeftIndex = LeftIndex + @width WHERE LeftIndex >= @target
UPDATE tb_TreeNode SET RightIndex = RightIndex + @width WHERE RightIndex >= @target
UPDATE tb_TreeNode SET LeftIndex = @target - @left - LeftIndex, RightIndex = @target - @left - RightIndex WHERE LeftIndex < 0
UPDATE tb_TreeNode SET ParentGuid = @NewParentGuid WHERE Guid = @Guid
COMMIT TRANSACTION
GO
-- The account's permission on each node of ##TempEntityList (filled by UpdateUserResourcePermission).
CREATE PROCEDURE sp_InsertProductResource @AccountGuid varchar(36), @Permission int AS
INSERT INTO tb_AccountResourceRelation (AccountGuid, ResourceGuid, Permission)
SELECT DISTINCT @AccountGuid, Guid, @Permission FROM ##TempEntityList WHERE Guid IN (SELECT Guid FROM tb_TreeNode)
GO
-- A new console: the root of the product tree, which the administrator (root) reaches with every permission.
INSERT INTO tb_TreeNode (Guid, Type, DisplayName, ParentGuid, IconName, LeftIndex, RightIndex)
VALUES ('00000000-0000-0000-0000-000000000001', 6, 'CALLEDOR', NULL, 'root.png', 1, 2)
GO
INSERT INTO tb_SystemNode (Guid, Type) VALUES ('00000000-0000-0000-0000-000000000001', 1)
GO
INSERT INTO tb_AccountResourceRelation (AccountGuid, ResourceGuid, Permission)
VALUES ('C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C', '00000000-0000-0000-0000-000000000001', 31)
GO
