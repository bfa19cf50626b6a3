-- Ad-hoc query (002-004): what the generated T-SQL and the query helpers read, and the saved queries.
-- The tree as ProductNodeGuidTempTable reads it: the nested-set indexes of tb_TreeNode.
CREATE VIEW tb_Tree AS SELECT Guid, LeftIndex, RightIndex FROM tb_TreeNode
GO
-- The product categories (UIMeta.xml View/@ProductCategory) of each product type (IDMapping ProductType).
CREATE TABLE tb_ProductToCategory (ID_ProductType int NOT NULL, ID_ProductCategory int NOT NULL)
GO
INSERT INTO tb_ProductToCategory VALUES (1, 1)
INSERT INTO tb_ProductToCategory VALUES (1, 2)
INSERT INTO tb_ProductToCategory VALUES (2, 1)
GO
-- The IPv4 addresses of the entities, by octet, for OP_IP_RANGE.
CREATE TABLE tb_EntityIPAddress (EntityID char(36) NOT NULL, FirstOctet int NOT NULL, SecondOctet int NOT NULL, ThirdOctet int NOT NULL, FourthOctet int NOT NULL)
GO
-- Saved (CV_Saved 1) and one-time queries, with their criteria; CV_ACLType is 008 ResourceACLType.
CREATE TABLE tb_CustomViews (
    CV_ID char(36) NOT NULL PRIMARY KEY,
    CV_UserGuid char(36) NOT NULL,
    CV_BasedViewID varchar(128) NOT NULL,
    CV_Name nvarchar(256) NOT NULL,
    CV_ViewType varchar(32) NOT NULL,
    CV_CALLEDOROnly bit NOT NULL DEFAULT 0,
    CV_Saved bit NOT NULL DEFAULT 1,
    CV_ACLType int NOT NULL DEFAULT 0
)
GO
CREATE TABLE tb_CustomCriteria (
    CC_ID char(36) NOT NULL,
    CC_CustomViewID char(36) NOT NULL,
    CC_FieldID varchar(128) NOT NULL,
    CC_OperatorID varchar(64) NOT NULL,
    CC_Value nvarchar(max) NOT NULL,
    CC_ValueType varchar(32) NOT NULL,
    CC_Type varchar(32) NOT NULL,
    CC_MatchCondition varchar(8) NOT NULL
)
GO
-- The nodes under the tree nodes selected for a reference key (tb_SelectedTreeNodes) that the user reaches.
CREATE FUNCTION fn_ACL_GetAccessibleNodes (@ReferenceKey varchar(256), @UserGuid varchar(36)) RETURNS TABLE AS RETURN (
    SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, 1)
)
GO
-- 1 when the selection of the reference key holds the root node: all records, no ACL.
CREATE FUNCTION fn_IsSelectAll (@ReferenceKey varchar(256)) RETURNS int AS
BEGIN
    RETURN CASE WHEN EXISTS (SELECT 1 FROM tb_SelectedTreeNodes s JOIN tb_SystemNode r ON r.Guid = s.STN_NodeGuid
                             WHERE s.STN_ReferenceKey = @ReferenceKey AND r.Type = 1) THEN 1 ELSE 0 END
END
GO
-- 1 when the account reaches the root node.
CREATE FUNCTION fn_IsAccessRoot (@UserGuid varchar(36)) RETURNS int AS
BEGIN
    RETURN CASE WHEN EXISTS (SELECT 1 FROM tb_AccountResourceRelation a JOIN tb_SystemNode r ON r.Guid = a.ResourceGuid
                             WHERE a.AccountGuid = @UserGuid AND r.Type = 1) THEN 1 ELSE 0 END
END
GO
-- UIMeta view VirusSummary: detections per virus between two times, of one action or (default) all.
CREATE FUNCTION fn_AdHoc_VirusSummary (@FromTime datetime, @ToTime datetime, @Action varchar(32) = NULL) RETURNS TABLE AS RETURN (
    SELECT VirusName, COUNT(*) AS DetectionCount FROM tb_VirusLog
    WHERE LogTime BETWEEN @FromTime AND @ToTime AND (@Action IS NULL OR Action = @Action)
    GROUP BY VirusName
)
GO
