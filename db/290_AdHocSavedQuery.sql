-- Ad-hoc query (002, 004): who owns and shares each saved query, the lists of the saved-query page, the tree nodes
-- selected per reference key, and the system node that a drill-down starts from.
-- A resource (a saved query, CV_ID) of its owner; ResourceType is 008 ResourceACLType; Sharable 1 shows it to all.
CREATE TABLE tb_ResourceACL (
    ResourceGuid char(36) NOT NULL PRIMARY KEY,
    ResourceType int NOT NULL,
    OwnerGuid char(36) NOT NULL,
    Sharable int NOT NULL DEFAULT 0
)
GO
-- The account's saved ad-hoc queries, by name (@Asc 1 ascending).
CREATE PROCEDURE sp_ACL_GetMyAdHocQueryProfile @UserGuid char(36), @Asc int AS
SELECT v.CV_ID AS ProfileGuid, v.CV_Name AS ProfileName, v.CV_BasedViewID AS BasedViewID, r.Sharable
FROM tb_CustomViews v JOIN tb_ResourceACL r ON r.ResourceGuid = v.CV_ID
WHERE r.OwnerGuid = @UserGuid AND r.ResourceType = 2 AND v.CV_Saved = 1
ORDER BY CASE WHEN @Asc = 1 THEN v.CV_Name END ASC, CASE WHEN @Asc = 0 THEN v.CV_Name END DESC
GO
-- The shared saved ad-hoc queries, with their owners' names.
CREATE PROCEDURE sp_ACL_GetAvailableAdHocQueryProfile @Asc int AS
SELECT v.CV_ID AS ProfileGuid, v.CV_Name AS ProfileName, ISNULL(a.ID, '') AS OwnerName
FROM tb_CustomViews v JOIN tb_ResourceACL r ON r.ResourceGuid = v.CV_ID LEFT JOIN tb_Account a ON a.Guid = r.OwnerGuid
WHERE r.Sharable = 1 AND r.ResourceType = 2 AND v.CV_Saved = 1
ORDER BY CASE WHEN @Asc = 1 THEN v.CV_Name END ASC, CASE WHEN @Asc = 0 THEN v.CV_Name END DESC
GO
-- @CustomerType is 008 ACLTreeCustomerType, the kind of caller; the selection is the same for all.
CREATE PROCEDURE sp_InsertSelectedTreeNodes @NodeGuid char(36), @CustomerType int, @ReferenceKey varchar(256) AS
INSERT INTO tb_SelectedTreeNodes (STN_NodeGuid, STN_ReferenceKey) VALUES (@NodeGuid, @ReferenceKey)
GO
CREATE PROCEDURE sp_DeleteSelectedTreeNodesByRefKey @ReferenceKey varchar(256) AS
DELETE FROM tb_SelectedTreeNodes WHERE STN_ReferenceKey = @ReferenceKey
GO
CREATE PROCEDURE sp_getSelectTreeNodeGuidListByReferenceKey @ReferenceKey varchar(256) AS
SELECT STN_NodeGuid FROM tb_SelectedTreeNodes WHERE STN_ReferenceKey = @ReferenceKey
GO
-- @Type is 008 SystemNodeType.
CREATE PROCEDURE sp_ACL_DM_QueryNodeGuidByNodeType @Type int AS
SELECT Guid FROM tb_SystemNode WHERE Type = @Type
GO
-- The node of the entities matched to the root (SystemNodeType.MatchedToRootNode).
INSERT INTO tb_SystemNode (Guid, Type) VALUES ('00000000-0000-0000-0000-000000000005', 5)
GO
