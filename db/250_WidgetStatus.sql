-- The dashboard widgets of application status and compliance, the Smart Protection Network (SPN), the directory
-- trees, and policies (028 J3, J4, J10, J11). Scopes are those of 240_Widgets.sql (fn_Widget_Scope).

-- The state that the managed entities (tree nodes: product servers, Type 2, and their agents, Type 4) report.
-- ConnectionStatus is IDMapping's EntityStatus: 0 normal, 1 abnormal, 2 offline (an agent is online unless 2).
CREATE TABLE tb_EntityInfo (
    EntityGuid char(36) NOT NULL PRIMARY KEY,
    ConnectionStatus int NOT NULL DEFAULT 0,
    ProductVersion varchar(32) NULL,
    ProductLanguage varchar(16) NULL,
    ProductBuildNumber int NULL,
    IsManagedByCALLEDOR bit NOT NULL DEFAULT 1
)
GO
-- The pattern (ComponentType 1) and engine (2) versions of each entity; ComponentID names the component.
CREATE TABLE tb_EntityComponent (
    EntityGuid char(36) NOT NULL,
    ComponentType int NOT NULL,
    ComponentID varchar(32) NOT NULL,
    DisplayName nvarchar(256) NOT NULL,
    Version varchar(32) NOT NULL
)
GO
-- Roaming clients seen, one row per sighting.
CREATE TABLE tb_RoamingClientLog (EntityGuid char(36) NOT NULL, LogTime datetime NOT NULL)
GO
-- Clients up to date when their build is among the @AcceptLevel newest builds of their product, version and language.
CREATE FUNCTION fn_TMCMWF_ApplicationCompliance_Order (@UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int, @AcceptLevel int) RETURNS TABLE AS RETURN (
    SELECT ProductType, ProductVersion, ProductLanguage, ProductLanguage AS ProductLanguageAlias,
           MAX(ProductBuildNumber) AS ProductBuildNumber, MAX(ProductBuildNumber) AS AdHocProductBuildNumber,
           SUM(UpToDate) AS UpToDateNumber, COUNT(*) - SUM(UpToDate) AS OutOfDateNumber, SUM(UpToDate) * 100 / COUNT(*) AS RateNumber
    FROM (SELECT t.ProductType, e.ProductVersion, e.ProductLanguage, e.ProductBuildNumber,
                 CASE WHEN (SELECT COUNT(DISTINCT n.ProductBuildNumber) FROM tb_EntityInfo n JOIN tb_TreeNode nt ON nt.Guid = n.EntityGuid
                            WHERE nt.ProductType = t.ProductType AND n.ProductVersion = e.ProductVersion AND n.ProductLanguage = e.ProductLanguage
                              AND n.ProductBuildNumber > e.ProductBuildNumber) < @AcceptLevel THEN 1 ELSE 0 END AS UpToDate
          FROM tb_EntityInfo e JOIN tb_TreeNode t ON t.Guid = e.EntityGuid
          WHERE t.ProductType IS NOT NULL AND e.EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))) x
    GROUP BY ProductType, ProductVersion, ProductLanguage
)
GO
-- Agents per product server: online, offline, all.
CREATE FUNCTION fn_TMCMWF_ApplicationStatus_Order (@UserGuid char(36), @Group int, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT s.DisplayName AS ServerName, s.Guid AS ServerGUID,
           SUM(CASE WHEN e.ConnectionStatus <> 2 THEN 1 ELSE 0 END) AS OnlineNumber,
           SUM(CASE WHEN e.ConnectionStatus = 2 THEN 1 ELSE 0 END) AS OfflineNumber, COUNT(*) AS TotalNumber
    FROM tb_TreeNode a JOIN tb_EntityInfo e ON e.EntityGuid = a.Guid
    JOIN tb_TreeNode s ON s.Type = 2 AND a.LeftIndex BETWEEN s.LeftIndex AND s.RightIndex
    WHERE a.Type = 4 AND a.Guid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
    GROUP BY s.DisplayName, s.Guid
)
GO
-- Product servers per connection status (@UserName is the widget's reference key).
CREATE FUNCTION fn_TMCMWF_ApplicationStatusEx (@UserGuid char(36), @GroupType int, @UserName varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT e.ConnectionStatus, COUNT(*) AS Number
    FROM tb_TreeNode s JOIN tb_EntityInfo e ON e.EntityGuid = s.Guid
    WHERE s.Type = 2 AND s.Guid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @UserName, @UserSelection))
    GROUP BY e.ConnectionStatus
)
GO
CREATE FUNCTION fn_TMCMWF_ApplicationServerStatus (@UserGuid char(36), @UserName varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT s.Guid AS ServerGUID, s.DisplayName AS ServerName, s.ProductType AS Product, e.ProductVersion, e.ConnectionStatus
    FROM tb_TreeNode s JOIN tb_EntityInfo e ON e.EntityGuid = s.Guid
    WHERE s.Type = 2 AND s.Guid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @UserName, @UserSelection))
)
GO
-- Components of a type (1 patterns, 2 engines) per component and tree node type: the newest version (by length, then
-- text), how many entities in the scope have it, how many not. @Group: 0 servers, 1 agents, 2 both.
CREATE FUNCTION fn_TMCMWF_ComponentStatusSummary (@ComponentType int, @UserGuid char(36), @Group int, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT ComponentID AS Type, TreeNodeType, MAX(DisplayName) AS DisplayName, MIN(IsManagedByCALLEDOR) AS IsManagedByCALLEDOR, Latest AS Version,
           SUM(CASE WHEN Version = Latest THEN 1 ELSE 0 END) AS CurrentCount, SUM(CASE WHEN Version = Latest THEN 0 ELSE 1 END) AS OutOfDateCount,
           SUM(CASE WHEN Version = Latest THEN 1 ELSE 0 END) * 100 / COUNT(*) AS CurrentRate
    FROM (SELECT c.ComponentID, c.DisplayName, c.Version, t.Type AS TreeNodeType, ISNULL(e.IsManagedByCALLEDOR, 1) AS IsManagedByCALLEDOR,
                 (SELECT TOP 1 l.Version FROM tb_EntityComponent l WHERE l.ComponentID = c.ComponentID ORDER BY LEN(l.Version) DESC, l.Version DESC) AS Latest
          FROM tb_EntityComponent c JOIN tb_TreeNode t ON t.Guid = c.EntityGuid LEFT JOIN tb_EntityInfo e ON e.EntityGuid = c.EntityGuid
          WHERE c.ComponentType = @ComponentType AND (@Group = 2 OR (@Group = 0 AND t.Type = 2) OR (@Group = 1 AND t.Type = 4))
            AND c.EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))) x
    GROUP BY ComponentID, TreeNodeType, Latest
)
GO
CREATE FUNCTION fn_TMCMWF_ComponentStatusSummaryDetail (@ComponentType int, @UserGuid char(36), @Group int, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT c.ComponentID AS Type, t.Type AS TreeNodeType, c.Version, COUNT(*) AS CurrentCount
    FROM tb_EntityComponent c JOIN tb_TreeNode t ON t.Guid = c.EntityGuid
    WHERE c.ComponentType = @ComponentType AND (@Group = 2 OR (@Group = 0 AND t.Type = 2) OR (@Group = 1 AND t.Type = 4))
      AND c.EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
    GROUP BY c.ComponentID, t.Type, c.Version
)
GO
CREATE FUNCTION fn_TMCMWF_PatternStatusSummary (@UserGuid char(36), @Group int, @ReferenceKey varchar(256), @UserSelection int, @Reserved int) RETURNS TABLE AS RETURN (
    SELECT * FROM fn_TMCMWF_ComponentStatusSummary(1, @UserGuid, @Group, @ReferenceKey, @UserSelection)
)
GO
CREATE FUNCTION fn_TMCMWF_PatternStatusSummaryDetail (@UserGuid char(36), @Group int, @ReferenceKey varchar(256), @UserSelection int, @Reserved int) RETURNS TABLE AS RETURN (
    SELECT * FROM fn_TMCMWF_ComponentStatusSummaryDetail(1, @UserGuid, @Group, @ReferenceKey, @UserSelection)
)
GO
CREATE FUNCTION fn_TMCMWF_EngineStatusSummary (@UserGuid char(36), @Group int, @ReferenceKey varchar(256), @UserSelection int, @Reserved int) RETURNS TABLE AS RETURN (
    SELECT * FROM fn_TMCMWF_ComponentStatusSummary(2, @UserGuid, @Group, @ReferenceKey, @UserSelection)
)
GO
CREATE FUNCTION fn_TMCMWF_EngineStatusSummaryDetail (@UserGuid char(36), @Group int, @ReferenceKey varchar(256), @UserSelection int, @Reserved int) RETURNS TABLE AS RETURN (
    SELECT * FROM fn_TMCMWF_ComponentStatusSummaryDetail(2, @UserGuid, @Group, @ReferenceKey, @UserSelection)
)
GO
-- The Smart Protection Network's feedback, as the server last received it: per map (MapType) the value of each
-- country; the most found malware worldwide; the threat numbers and component compliance worldwide and per
-- industry (Category: SystemConfiguration m_iIndustryCategoryId). The local numbers are counted from this
-- server's own logs and entities.
CREATE TABLE tb_SPNCountryMap (MapType varchar(32) NOT NULL, CountryCode char(2) NOT NULL, Value float NOT NULL, TimeStamp datetime NOT NULL)
GO
CREATE TABLE tb_SPNTopMalware (MalwareDetectionName nvarchar(256) NOT NULL, MalwareDetectionCount int NOT NULL, TimeStamp datetime NOT NULL)
GO
CREATE TABLE tb_SPNThreatStatistic (Category int NOT NULL, Type int NOT NULL, GlobalThreatNumber float NOT NULL, CategoryThreatNumber float NOT NULL)
GO
CREATE TABLE tb_SPNComponentCompliance (Category int NOT NULL, GlobalNumber float NOT NULL, CategoryNumber float NOT NULL)
GO
CREATE FUNCTION fn_SPN_GetFrsMalwareDetectionMap () RETURNS TABLE AS RETURN (
    SELECT CountryCode, Value, TimeStamp FROM tb_SPNCountryMap WHERE MapType = 'FRS'
)
GO
CREATE FUNCTION fn_SPN_GetWrsBadActorsMap () RETURNS TABLE AS RETURN (
    SELECT CountryCode, Value, TimeStamp FROM tb_SPNCountryMap WHERE MapType = 'WRS_BAD_ACTORS'
)
GO
CREATE FUNCTION fn_SPN_GetWrsTargetedVictimsMap () RETURNS TABLE AS RETURN (
    SELECT CountryCode, Value, TimeStamp FROM tb_SPNCountryMap WHERE MapType = 'WRS_TARGETED_VICTIMS'
)
GO
CREATE FUNCTION fn_SPN_GetErsSpamSourceMap () RETURNS TABLE AS RETURN (
    SELECT CountryCode, Value, TimeStamp FROM tb_SPNCountryMap WHERE MapType = 'ERS_SPAM_SOURCE'
)
GO
-- The most found malware worldwide, with how often this server's entities that the user reaches found it in the window.
CREATE FUNCTION fn_SPN_GetFrsTopMalwareDetection (@Range int, @EndTime datetime, @UserGuid char(36)) RETURNS TABLE AS RETURN (
    SELECT m.MalwareDetectionName, m.MalwareDetectionCount, m.TimeStamp,
           (SELECT COUNT(*) FROM tb_VirusLog WHERE VirusName = m.MalwareDetectionName AND LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_ACL_AccessibleNodes(@UserGuid, 0))) AS LocalMalwareDetectionCount
    FROM tb_SPNTopMalware m
)
GO
-- The threat numbers of a group (tb_WidgetThreatType): this server's in the window, worldwide, and in the industry.
CREATE FUNCTION fn_SPN_GetThreatStatistic (@RootNodeGuid char(36), @Type int, @Range int, @EndTime datetime, @UserGuid char(36), @Category int) RETURNS TABLE AS RETURN (
    SELECT t.Type, (SELECT COUNT(*) FROM v_WidgetThreatLog WHERE Kind = t.Kind AND LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_ACL_AccessibleNodes(@UserGuid, 0))) AS LocalThreatNumber,
           ISNULL(s.GlobalThreatNumber, 0) AS GlobalThreatNumber, ISNULL(s.CategoryThreatNumber, 0) AS CateGoryThreatNumber
    FROM tb_WidgetThreatType t LEFT JOIN tb_SPNThreatStatistic s ON s.Type = t.Type AND s.Category = @Category
    WHERE t.GroupType = @Type
)
GO
-- The share (%) of this server's pattern installations that the user reaches and that have their newest pattern,
-- against the worldwide and industry shares.
CREATE FUNCTION fn_SPN_GetComponentCompliance (@Range int, @EndTime datetime, @UserGuid char(36), @Category int) RETURNS TABLE AS RETURN (
    SELECT ISNULL((SELECT SUM(CASE WHEN c.Version = (SELECT TOP 1 l.Version FROM tb_EntityComponent l WHERE l.ComponentID = c.ComponentID
                                                     ORDER BY LEN(l.Version) DESC, l.Version DESC) THEN 100 ELSE 0 END) / COUNT(*)
                   FROM tb_EntityComponent c WHERE c.ComponentType = 1 AND c.EntityGuid IN (SELECT Guid FROM fn_ACL_AccessibleNodes(@UserGuid, 0))), 0) AS LocalNumber,
           ISNULL(MAX(GlobalNumber), 0) AS GlobalNumber, ISNULL(MAX(CategoryNumber), 0) AS CategoryNumber
    FROM tb_SPNComponentCompliance WHERE Category = @Category
)
GO
-- Roaming clients in the scope seen per day of the window (TimeUnit: the day).
CREATE FUNCTION fn_SPN_GetActiveRoamingCount (@UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int, @Range int, @EndTime datetime) RETURNS TABLE AS RETURN (
    SELECT TOP 100 PERCENT CONVERT(varchar(10), DATEADD(day, -d.DayOffset, CAST(@EndTime AS date)), 120) AS TimeUnit,
           (SELECT COUNT(DISTINCT EntityGuid) FROM tb_RoamingClientLog
            WHERE EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
              AND LogTime >= DATEADD(day, -d.DayOffset, CAST(@EndTime AS date)) AND LogTime < DATEADD(day, 1 - d.DayOffset, CAST(@EndTime AS date))) AS RoamingCount
    FROM tb_WidgetDays d WHERE d.DayOffset < @Range ORDER BY d.DayOffset DESC
)
GO
-- A user may use a menu (setting) when one of the user's roles has it (tb_AccountMenuRelation), or is the administrator.
CREATE FUNCTION fn_UserHasMenu (@UserGuid char(36), @MenuID int) RETURNS TABLE AS RETURN (
    SELECT a.Guid FROM tb_Account a
    WHERE a.Guid = @UserGuid AND (a.Category = 1 OR EXISTS (SELECT 1 FROM tb_AccountRelation r JOIN tb_AccountMenuRelation m ON m.accguid = r.GroupGuid
                                                           WHERE r.AccountGuid = a.Guid AND m.menuid = CAST(@MenuID AS varchar(10))))
)
GO
CREATE PROCEDURE sp_IsSettingEnabled @UserGuid char(36), @MenuID int AS
SELECT CASE WHEN EXISTS (SELECT 1 FROM fn_UserHasMenu(@UserGuid, @MenuID)) THEN 1 ELSE 0 END
GO
-- A row when the user may use the menu, none otherwise.
CREATE PROCEDURE sp_CheckMenuIdByUserGuid @UserGuid char(36), @iMenuID int AS
SELECT Guid FROM fn_UserHasMenu(@UserGuid, @iMenuID)
GO
-- The servers that the console collects directory data from (005): Type 1 Active Directory, 2 OfficeScan,
-- 3 Deep Security Manager (005 ADSettingType).
CREATE TABLE tb_ADServerSetting (
    SettingID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Type int NOT NULL,
    Host nvarchar(256) NOT NULL,
    DisplayName nvarchar(256) NOT NULL,
    Enable bit NOT NULL DEFAULT 1
)
GO
-- The AD tree that 005 collects: TYPE '1' an OU or container, '2' a computer; a top OU's PARENTGUID is no GUID of the table.
CREATE TABLE tb_ADOuComputerRelation (GUID varchar(64) NOT NULL, PARENTGUID varchar(64) NULL, NAME nvarchar(256) NOT NULL, TYPE varchar(2) NOT NULL)
GO
-- The OfficeScan clients that 005 collects, by client GUID (the AD computer's GUID).
CREATE TABLE tb_ADComputerOfOSCE (GUID varchar(64) NOT NULL, ENGINE varchar(32) NULL, PATTERN varchar(32) NULL, PATTERNLUT datetime NULL,
                                  PROGRAMVERSION varchar(32) NULL, VDI int NULL, SETTINGID int NOT NULL)
GO
CREATE PROCEDURE sp_AD_QueryServerList @bIncludeADServer bit, @bIncludeOSCEServer bit, @bIncludeDSMServer bit, @bOnlyEnable bit AS
SELECT SettingID, Type, Host, DisplayName FROM tb_ADServerSetting
WHERE ((Type = 1 AND @bIncludeADServer = 1) OR (Type = 2 AND @bIncludeOSCEServer = 1) OR (Type = 3 AND @bIncludeDSMServer = 1))
  AND (@bOnlyEnable = 0 OR Enable = 1)
ORDER BY DisplayName
GO
-- The OUs under an OU (the top OUs for the empty GUID), a page from @nStartIndex (1-based); SIBLING 1 when more follow.
CREATE PROCEDURE sp_AD_QueryOuList @targetOuGUID uniqueidentifier, @nStartIndex int, @nCount int AS
SELECT GUID, NAME, TYPE,
       CASE WHEN EXISTS (SELECT 1 FROM tb_ADOuComputerRelation c WHERE c.PARENTGUID = o.GUID AND c.TYPE = '1') THEN 1 ELSE 0 END AS HASCHILD,
       CASE WHEN (SELECT COUNT(*) FROM tb_ADOuComputerRelation s WHERE s.TYPE = '1' AND (s.PARENTGUID = @targetOuGUID
                  OR (@targetOuGUID = '00000000-0000-0000-0000-000000000000' AND NOT EXISTS (SELECT 1 FROM tb_ADOuComputerRelation p WHERE p.GUID = s.PARENTGUID))))
                 > @nStartIndex - 1 + @nCount THEN 1 ELSE 0 END AS SIBLING
FROM tb_ADOuComputerRelation o
WHERE o.TYPE = '1' AND (o.PARENTGUID = @targetOuGUID
      OR (@targetOuGUID = '00000000-0000-0000-0000-000000000000' AND NOT EXISTS (SELECT 1 FROM tb_ADOuComputerRelation p WHERE p.GUID = o.PARENTGUID)))
ORDER BY o.NAME OFFSET @nStartIndex - 1 ROWS FETCH NEXT @nCount ROWS ONLY
GO
CREATE PROCEDURE sp_AD_QueryComputerInfoCount @targetOuGUID uniqueidentifier AS
SELECT COUNT(*) FROM tb_ADOuComputerRelation WHERE PARENTGUID = @targetOuGUID AND TYPE = '2'
GO
-- The computers of an OU with their OfficeScan client, a page from @nStartIndex (1-based), sorted by a column
-- (NAME, ENGINE, PATTERN, PATTERNLUT, PROGRAMVERSION). @strFilterOSCEList: OfficeScan settings (IDs, comma
-- separated) whose clients only are listed; empty for all. No DSM data is collected, so @strFilterDSMList filters nothing.
CREATE PROCEDURE sp_AD_QueryComputerInfoByPage @targetOuGUID uniqueidentifier, @strFilterOSCEList nvarchar(2000), @strFilterDSMList nvarchar(2000),
    @strSortByField varchar(32), @nStartIndex int, @nCount int, @strSortDirection varchar(8) AS
SELECT c.GUID, c.NAME, o.ENGINE, o.PATTERN, o.PATTERNLUT, o.PROGRAMVERSION, o.VDI
FROM tb_ADOuComputerRelation c LEFT JOIN tb_ADComputerOfOSCE o ON o.GUID = c.GUID
WHERE c.PARENTGUID = @targetOuGUID AND c.TYPE = '2'
  AND (ISNULL(@strFilterOSCEList, '') = '' OR ',' + @strFilterOSCEList + ',' LIKE '%,' + CAST(o.SETTINGID AS varchar(10)) + ',%')
ORDER BY CASE WHEN @strSortDirection = 'DESC' THEN NULL ELSE CASE @strSortByField WHEN 'ENGINE' THEN o.ENGINE WHEN 'PATTERN' THEN o.PATTERN
             WHEN 'PATTERNLUT' THEN o.PATTERNLUT WHEN 'PROGRAMVERSION' THEN o.PROGRAMVERSION ELSE c.NAME END END ASC,
         CASE WHEN @strSortDirection = 'DESC' THEN CASE @strSortByField WHEN 'ENGINE' THEN o.ENGINE WHEN 'PATTERN' THEN o.PATTERN
             WHEN 'PATTERNLUT' THEN o.PATTERNLUT WHEN 'PROGRAMVERSION' THEN o.PROGRAMVERSION ELSE c.NAME END END DESC
OFFSET @nStartIndex - 1 ROWS FETCH NEXT @nCount ROWS ONLY
GO
-- The endpoint tree: the product tree as the account reaches it. Containers are folders (1), products (2), agent
-- groups (3) and system nodes (6); endpoints are products (2) and agents (4). A column named part_name becomes
-- {"part": {"name": ..}} in the widget's JSON; rootdomain is the top container that a node lies in.
-- @strProductIDList (product types, comma separated) keeps the endpoints of those products; @nTreeType and
-- @nSelectionType do not change what is found.
CREATE FUNCTION fn_SCloudTree_Nodes (@AccountGUID char(36), @ProductIDList varchar(512)) RETURNS TABLE AS RETURN (
    SELECT n.Guid, n.Type, n.DisplayName, n.ParentGuid, n.LeftIndex, n.RightIndex, n.ProductType,
           (SELECT TOP 1 r.DisplayName FROM tb_TreeNode r WHERE r.ParentGuid IS NULL AND n.LeftIndex BETWEEN r.LeftIndex AND r.RightIndex) AS RootDomain
    FROM fn_ACL_AccessibleNodes(@AccountGUID, 0) n
    WHERE n.Type IN (1, 3, 6) OR ISNULL(@ProductIDList, '') = '' OR ',' + @ProductIDList + ',' LIKE '%,' + CAST(n.ProductType AS varchar(10)) + ',%'
)
GO
CREATE PROCEDURE sp_SCloudTree_QueryChild @strParentGUID char(36), @strAccountGUID char(36), @nTreeType int = 1, @nSelectionType int = 0,
    @strProductIDList varchar(512) = NULL, @nStartIndex int = 1, @nCount int = 1000 AS
SELECT Guid AS data_guid, Type AS data_type, DisplayName AS label, RootDomain AS rootdomain,
       CASE WHEN RightIndex - LeftIndex > 1 THEN 1 ELSE 0 END AS data_hasChildren
FROM fn_SCloudTree_Nodes(@strAccountGUID, @strProductIDList)
WHERE Type IN (1, 2, 3, 6) AND (ParentGuid = @strParentGUID OR (ISNULL(@strParentGUID, '') = '' AND ParentGuid IS NULL))
ORDER BY DisplayName OFFSET @nStartIndex - 1 ROWS FETCH NEXT @nCount ROWS ONLY
GO
-- One "more" element when the parent has children past the page.
CREATE PROCEDURE sp_SCloudTree_QueryChildMoreElement @strParentGUID char(36), @strAccountGUID char(36), @nTreeType int = 1, @nSelectionType int = 0,
    @strProductIDList varchar(512) = NULL, @nStartIndex int = 1, @nCount int = 1000 AS
SELECT 'more' AS label, @strParentGUID AS data_parent, @nStartIndex + @nCount AS data_startIndex,
       COUNT(*) - (@nStartIndex - 1 + @nCount) AS data_remaining
FROM fn_SCloudTree_Nodes(@strAccountGUID, @strProductIDList)
WHERE Type IN (1, 2, 3, 6) AND (ParentGuid = @strParentGUID OR (ISNULL(@strParentGUID, '') = '' AND ParentGuid IS NULL))
HAVING COUNT(*) > @nStartIndex - 1 + @nCount
GO
-- The endpoints directly under a container (and, with a policy, only those that the policy is deployed to).
CREATE PROCEDURE sp_SCloudTree_QueryEntity @strParentGUID char(36), @strAccountGUID char(36), @strPolicyGUID char(36) = NULL, @nTreeType int = 1,
    @nSelectionType int = 0, @strProductIDList varchar(512) = NULL, @nStartIndex int = 1, @nCount int = 1000 AS
SELECT n.Guid AS data_guid, n.DisplayName AS label, n.ProductType AS data_productType, ISNULL(e.ConnectionStatus, 0) AS data_status
FROM fn_SCloudTree_Nodes(@strAccountGUID, @strProductIDList) n LEFT JOIN tb_EntityInfo e ON e.EntityGuid = n.Guid
WHERE n.Type IN (2, 4) AND n.ParentGuid = @strParentGUID
  AND (@strPolicyGUID IS NULL OR EXISTS (SELECT 1 FROM tb_EntityPolicyInfo p WHERE p.EntityGuid = n.Guid AND p.PolicyGuid = @strPolicyGUID))
ORDER BY n.DisplayName OFFSET @nStartIndex - 1 ROWS FETCH NEXT @nCount ROWS ONLY
GO
CREATE PROCEDURE sp_SCloudTree_QueryEntityTotalCount @strParentGUID char(36), @strAccountGUID char(36), @nTreeType int = 1, @strProductIDList varchar(512) = NULL AS
SELECT COUNT(*) AS TotalCount FROM fn_SCloudTree_Nodes(@strAccountGUID, @strProductIDList) WHERE Type IN (2, 4) AND ParentGuid = @strParentGUID
GO
-- The whole container tree, parents first; parentGUID only when the parent is in it.
CREATE PROCEDURE sp_SCloudTree_QueryTree @strAccountGUID char(36), @nTreeType int = 1, @strProductIDList varchar(512) = NULL AS
SELECT n.Guid AS GUID, n.DisplayName AS label, n.Type AS type,
       CASE WHEN EXISTS (SELECT 1 FROM fn_SCloudTree_Nodes(@strAccountGUID, @strProductIDList) p WHERE p.Guid = n.ParentGuid AND p.Type IN (1, 2, 3, 6))
            THEN n.ParentGuid ELSE NULL END AS parentGUID
FROM fn_SCloudTree_Nodes(@strAccountGUID, @strProductIDList) n WHERE n.Type IN (1, 2, 3, 6) ORDER BY n.LeftIndex
GO
-- The endpoints of a search rule (PolicyUtility.ConvertRuleFromJSONToSQL): @Columns 'name,...', @Values one quoted
-- list of values per column ('v1;v2;','v3;'). An endpoint matches when each column holds one of its values
-- (as part of the text). Columns: DisplayName, ProductType, ProductVersion, ConnectionStatus. @PolicyType: the
-- product type whose endpoints are searched ('' for all). @CountOnly 1: only how many match (TotalCount).
CREATE PROCEDURE sp_SCloudQueryEntityFromRule @Columns varchar(max), @Values varchar(max), @UserGuid char(36), @PolicyType varchar(16), @CountOnly bit = 0 AS
BEGIN
    DECLARE @where nvarchar(max), @column varchar(128), @list varchar(max), @value varchar(max), @any nvarchar(max)
    SET @where = ''
    WHILE CHARINDEX(',', @Columns) > 0
    BEGIN
        SET @column = SUBSTRING(@Columns, 1, CHARINDEX(',', @Columns) - 1)
        SET @Columns = SUBSTRING(@Columns, CHARINDEX(',', @Columns) + 1, 8000)
        SET @list = SUBSTRING(@Values, 2, CHARINDEX(''',', @Values) - 2)
        SET @Values = SUBSTRING(@Values, CHARINDEX(''',', @Values) + 2, 8000)
        IF @column NOT IN ('DisplayName', 'ProductType', 'ProductVersion', 'ConnectionStatus') RETURN -1
        SET @any = ''
        WHILE CHARINDEX(';', @list) > 0
        BEGIN
            SET @value = SUBSTRING(@list, 1, CHARINDEX(';', @list) - 1)
            SET @list = SUBSTRING(@list, CHARINDEX(';', @list) + 1, 8000)
            SET @any = @any + ' OR CAST(' + @column + ' AS nvarchar(256)) LIKE ''%' + REPLACE(@value, '''', '''''') + '%'''
        END
        IF @any <> '' SET @where = @where + ' AND (1 = 0' + @any + ')'
    END
    SET @any = 'SELECT ' + CASE WHEN @CountOnly = 1 THEN 'COUNT(*) AS TotalCount '
               ELSE 'n.Guid AS data_guid, n.DisplayName AS label, n.ProductType AS data_productType, ISNULL(e.ConnectionStatus, 0) AS data_status ' END
        + 'FROM tb_TreeNode n LEFT JOIN tb_EntityInfo e ON e.EntityGuid = n.Guid '
        + 'WHERE n.Type IN (2, 4) AND n.Guid IN (SELECT Guid FROM fn_ACL_AccessibleNodes(''' + @UserGuid + ''', 0)) '
        + 'AND (''' + @PolicyType + ''' = '''' OR CAST(n.ProductType AS varchar(16)) = ''' + @PolicyType + ''')' + @where
        + CASE WHEN @CountOnly = 1 THEN '' ELSE ' ORDER BY n.DisplayName' END
    EXEC (@any)
END
GO
-- The search of the endpoint widget runs the rule's SQL (@SearchSQL); the count counts what it finds.
CREATE PROCEDURE sp_SCloudTree_SearchEntity @AccountGUID char(36), @SearchSQL nvarchar(max), @ProductID varchar(512) = NULL,
    @PolicyID char(36) = NULL, @StartIndex int = 1, @PageCount int = 1000 AS
EXEC (@SearchSQL)
GO
CREATE PROCEDURE sp_SCloudTree_SearchEntityTotalCount @AccountGUID char(36), @SearchSQL nvarchar(max), @ProductID varchar(512) = NULL AS
EXEC (@SearchSQL + ', 1')
GO
-- Policies (020) as the policy widget reads them: each policy of a product type (PolicyType) and the entities it is
-- deployed to, with the deployment's state (DeployStatus 0 deployed, 1 not yet, 2 with issues).
CREATE TABLE tb_Policy (
    PolicyGuid char(36) NOT NULL PRIMARY KEY,
    PolicyName nvarchar(256) NOT NULL,
    PolicyType varchar(16) NOT NULL,
    PolicyVersion int NOT NULL DEFAULT 1,
    ReadOnly bit NOT NULL DEFAULT 0,
    IsInherited bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE tb_EntityPolicyInfo (
    EntityGuid char(36) NOT NULL,
    PolicyType varchar(16) NOT NULL,
    PolicyGuid char(36) NULL,
    PolicyLock bit NOT NULL DEFAULT 0,
    DeployStatus int NOT NULL DEFAULT 1
)
GO
-- Per policy of @GroupType, the entities in the scope by state (offline from tb_EntityInfo), with their drill-down
-- links; one row NoPolicy (DeployedCount: the entities of that product type with no policy).
CREATE FUNCTION fn_TMCMWF_PolicyResult (@UserGuid char(36), @ReferenceKey varchar(256), @iUserSelection int, @GroupType varchar(16), @ListFlag int) RETURNS TABLE AS RETURN (
    SELECT p.PolicyGuid, p.PolicyName, p.PolicyVersion, p.ReadOnly, p.IsInherited AS isInherited,
           SUM(CASE WHEN e.ConnectionStatus <> 2 AND ep.DeployStatus = 0 THEN 1 ELSE 0 END) AS DeployedCount,
           SUM(CASE WHEN e.ConnectionStatus <> 2 AND ep.DeployStatus = 1 THEN 1 ELSE 0 END) AS NonDeployedCount,
           SUM(CASE WHEN e.ConnectionStatus = 2 THEN 1 ELSE 0 END) AS OfflineCount,
           SUM(CASE WHEN e.ConnectionStatus <> 2 AND ep.DeployStatus = 2 THEN 1 ELSE 0 END) AS WithIssuesCount,
           '/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=Deployed&PolicyGuid=' + p.PolicyGuid AS DeployedCountUrl,
           '/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=Pending&PolicyGuid=' + p.PolicyGuid AS NonDeployedCountUrl,
           '/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=Offline&PolicyGuid=' + p.PolicyGuid AS OfflineCountUrl,
           '/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=WithIssues&PolicyGuid=' + p.PolicyGuid AS WithIssuesCountUrl
    FROM tb_Policy p
    LEFT JOIN tb_EntityPolicyInfo ep ON ep.PolicyGuid = p.PolicyGuid
          AND ep.EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @iUserSelection))
    LEFT JOIN tb_EntityInfo e ON e.EntityGuid = ep.EntityGuid
    WHERE p.PolicyType = @GroupType
    GROUP BY p.PolicyGuid, p.PolicyName, p.PolicyVersion, p.ReadOnly, p.IsInherited
    UNION ALL
    SELECT NULL, 'NoPolicy', 0, 0, 0,
           (SELECT COUNT(*) FROM tb_TreeNode t WHERE t.Type IN (2, 4) AND CAST(t.ProductType AS varchar(16)) = @GroupType
              AND t.Guid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @iUserSelection))
              AND NOT EXISTS (SELECT 1 FROM tb_EntityPolicyInfo ep WHERE ep.EntityGuid = t.Guid AND ep.PolicyType = @GroupType AND ep.PolicyGuid IS NOT NULL)),
           0, 0, 0, '/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=NoPolicy&PolicyType=' + @GroupType, '', '', ''
)
GO
