-- The dashboard widgets (028): the logs they count, the widgets' tree scopes and the feature use counts.
-- A widget counts the logs of its window (the @Range days up to @EndTime) from the tree nodes in its scope:
-- @UserSelection 0 all the nodes that the user reaches (001's ACL), 1 those under the nodes of the widget's
-- own scope (tb_SelectedTreeNodes under @ReferenceKey, written by WFCMScope). @RootNodeGuid, the root of the
-- tree, adds nothing to that and is not used.

-- Tree nodes chosen under a reference key: a widget's scope (WFCMScope), an AdHoc query's selection.
CREATE TABLE tb_SelectedTreeNodes (
    STN_NodeGuid char(36) NOT NULL,
    STN_ReferenceKey varchar(256) NOT NULL
)
GO
-- How often each feature of the console was used (CALLEDORBifHelper), for the BIFConnect job.
CREATE TABLE tb_BIFInfo (
    Category varchar(64) NOT NULL,
    Name varchar(128) NOT NULL,
    Value nvarchar(256) NULL,
    UseCount int NOT NULL,
    LastUsed datetime NOT NULL,
    PRIMARY KEY (Category, Name)
)
GO
-- The products' security logs, as the log processor stores them: the entity (tree node) that logged, when,
-- and what was found and done. Action holds the names of 028 GlobalVariables' maps (VLF_*, SL_*, PFW_*, SA_*);
-- ActionResult and BlockingType the SLF_SCAN_ACTION_RESULT_* and SLF_BLOCKING_TYPE_* codes.
CREATE TABLE tb_VirusLog (EntityGuid char(36) NOT NULL, LogTime datetime NOT NULL, VirusName nvarchar(256) NOT NULL, Action varchar(32) NOT NULL)
GO
CREATE TABLE tb_SpywareLog (EntityGuid char(36) NOT NULL, LogTime datetime NOT NULL, SpywareName nvarchar(256) NOT NULL, ActionResult int NOT NULL)
GO
CREATE TABLE tb_ContentSecurityLog (EntityGuid char(36) NOT NULL, LogTime datetime NOT NULL, Action varchar(32) NOT NULL)
GO
CREATE TABLE tb_WebSecurityLog (EntityGuid char(36) NOT NULL, LogTime datetime NOT NULL, BlockingType int NOT NULL)
GO
CREATE TABLE tb_PersonalFirewallLog (EntityGuid char(36) NOT NULL, LogTime datetime NOT NULL, Action varchar(32) NOT NULL)
GO
CREATE TABLE tb_NetworkVirusLog (EntityGuid char(36) NOT NULL, LogTime datetime NOT NULL, Action varchar(32) NOT NULL)
GO
CREATE TABLE tb_ServiceViolationLog (EntityGuid char(36) NOT NULL, LogTime datetime NOT NULL)
GO
-- Every log with its kind, for the threat statistics.
CREATE VIEW v_WidgetThreatLog AS
SELECT EntityGuid, LogTime, 'virus' AS Kind FROM tb_VirusLog
UNION ALL SELECT EntityGuid, LogTime, 'spyware' FROM tb_SpywareLog
UNION ALL SELECT EntityGuid, LogTime, 'content' FROM tb_ContentSecurityLog
UNION ALL SELECT EntityGuid, LogTime, 'web' FROM tb_WebSecurityLog
UNION ALL SELECT EntityGuid, LogTime, 'firewall' FROM tb_PersonalFirewallLog
UNION ALL SELECT EntityGuid, LogTime, 'networkvirus' FROM tb_NetworkVirusLog
UNION ALL SELECT EntityGuid, LogTime, 'service' FROM tb_ServiceViolationLog
GO
-- The threat types of the threat statistic, by group (WFThreatStatistics.WFGroupType): 1 overall threats
-- (1703 virus/malware, 1705 spyware/grayware, 1707 web threats, 1727 network viruses), 2 violations
-- (1 content, 2 web, 3 firewall, 4 network virus, 5 service violations).
CREATE TABLE tb_WidgetThreatType (GroupType int NOT NULL, Type int NOT NULL, Kind varchar(16) NOT NULL)
GO
INSERT INTO tb_WidgetThreatType (GroupType, Type, Kind) VALUES
(1, 1703, 'virus'), (1, 1705, 'spyware'), (1, 1707, 'web'), (1, 1727, 'networkvirus'),
(2, 1, 'content'), (2, 2, 'web'), (2, 3, 'firewall'), (2, 4, 'networkvirus'), (2, 5, 'service')
GO
-- Day offsets 0-89 (back from the last day of a window), for per-day counts.
CREATE TABLE tb_WidgetDays (DayOffset int NOT NULL PRIMARY KEY)
GO
INSERT INTO tb_WidgetDays (DayOffset) VALUES (0),(1),(2),(3),(4),(5),(6),(7),(8),(9),(10),(11),(12),(13),(14),(15),(16),(17),(18),(19),(20),(21),(22),(23),(24),(25),(26),(27),(28),(29),(30),(31),(32),(33),(34),(35),(36),(37),(38),(39),(40),(41),(42),(43),(44),(45),(46),(47),(48),(49),(50),(51),(52),(53),(54),(55),(56),(57),(58),(59),(60),(61),(62),(63),(64),(65),(66),(67),(68),(69),(70),(71),(72),(73),(74),(75),(76),(77),(78),(79),(80),(81),(82),(83),(84),(85),(86),(87),(88),(89)
GO
CREATE FUNCTION fn_Widget_Scope (@UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT n.Guid FROM fn_ACL_AccessibleNodes(@UserGuid, 0) n
    WHERE @UserSelection <> 1 OR EXISTS (SELECT 1 FROM tb_SelectedTreeNodes s JOIN tb_TreeNode t ON t.Guid = s.STN_NodeGuid
                                         WHERE s.STN_ReferenceKey = @ReferenceKey AND n.LeftIndex BETWEEN t.LeftIndex AND t.RightIndex)
)
GO
CREATE FUNCTION fn_AntiVirusSummaryCount (@Type int, @RootNodeGuid char(36), @UserGuid char(36), @Range int, @EndTime datetime, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT Action AS virustype, COUNT(*) AS viruscount FROM tb_VirusLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) GROUP BY Action
    UNION ALL
    SELECT 'TVC_Total', COUNT(*) FROM tb_VirusLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) HAVING COUNT(*) > 0
)
GO
CREATE FUNCTION fn_ContentSecuritySummaryCount (@Type int, @RootNodeGuid char(36), @UserGuid char(36), @Range int, @EndTime datetime, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT Action AS ContentSecuritytype, COUNT(*) AS ContentSecuritycount FROM tb_ContentSecurityLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) GROUP BY Action
    UNION ALL
    SELECT 'TVC_Total', COUNT(*) FROM tb_ContentSecurityLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) HAVING COUNT(*) > 0
)
GO
CREATE FUNCTION fn_NetworkVirusSummaryCount (@RootNodeGuid char(36), @UserGuid char(36), @Range int, @EndTime datetime, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT Action AS NetworkVirustype, COUNT(*) AS NetworkViruscount FROM tb_NetworkVirusLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) GROUP BY Action
    UNION ALL
    SELECT 'SA_Total', COUNT(*) FROM tb_NetworkVirusLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) HAVING COUNT(*) > 0
)
GO
CREATE FUNCTION fn_PersonalFirewallSummaryCount (@RootNodeGuid char(36), @UserGuid char(36), @Range int, @EndTime datetime, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT Action AS PFWAction, COUNT(*) AS PFWCount FROM tb_PersonalFirewallLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) GROUP BY Action
    UNION ALL
    SELECT 'PFW_Total', COUNT(*) FROM tb_PersonalFirewallLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) HAVING COUNT(*) > 0
)
GO
CREATE FUNCTION fn_SpywareSummaryCount (@Type int, @RootNodeGuid char(36), @UserGuid char(36), @Range int, @EndTime datetime, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT ActionResult AS TSC_ActionResult, COUNT(*) AS TSC_Total FROM tb_SpywareLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) GROUP BY ActionResult
)
GO
CREATE FUNCTION fn_WebSecuritySummaryCount (@Type int, @RootNodeGuid char(36), @UserGuid char(36), @Range int, @EndTime datetime, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT BlockingType AS SLF_BlockingType, COUNT(*) AS BT_Count FROM tb_WebSecurityLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) GROUP BY BlockingType
)
GO
CREATE FUNCTION fn_ViolationStatusCount (@RootNodeGuid char(36), @UserGuid char(36), @Range int, @EndTime datetime, @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT MAX(LogTime) AS SVS_LastUpdated, COUNT(*) AS SVS_Total_Count FROM tb_ServiceViolationLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
)
GO
CREATE FUNCTION fn_SPN_GetThreatNumber (@RootNodeGuid char(36), @Type int, @Range int, @EndTime datetime, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT t.Type, (SELECT COUNT(*) FROM v_WidgetThreatLog WHERE Kind = t.Kind AND LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))) AS ThreatNumber
    FROM tb_WidgetThreatType t WHERE t.GroupType = @Type
)
GO
CREATE FUNCTION fn_SPN_GetThreatNumberOverTime (@RootNodeGuid char(36), @Type int, @Range int, @EndTime datetime, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT t.Type, CAST(DATEADD(day, -d.DayOffset, CAST(@EndTime AS date)) AS datetime) AS Date,
           (SELECT COUNT(*) FROM v_WidgetThreatLog WHERE Kind = t.Kind AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
                AND LogTime >= DATEADD(day, -d.DayOffset, CAST(@EndTime AS date)) AND LogTime < DATEADD(day, 1 - d.DayOffset, CAST(@EndTime AS date))
                AND LogTime <= CAST(@EndTime AS datetime)) AS ThreatNumber
    FROM tb_WidgetThreatType t JOIN tb_WidgetDays d ON d.DayOffset < @Range WHERE t.GroupType = @Type
)
GO
-- The most found viruses of the window (WFTopXThreat.WFGroupType 1: viruses).
CREATE FUNCTION fn_SPN_GetTopThreat (@GroupType int, @Rank int, @Range int, @EndTime datetime, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT TOP (@Rank) VirusName AS Name, COUNT(*) AS Count FROM tb_VirusLog WHERE LogTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogTime <= CAST(@EndTime AS datetime) AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
    GROUP BY VirusName ORDER BY COUNT(*) DESC, VirusName
)
GO
-- Each of the most found viruses, per day of the window, by name and day.
CREATE FUNCTION fn_CALLEDOR_GetTopThreatTrail (@Rank int, @Range int, @EndTime datetime, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT TOP 100 PERCENT v.Name, CAST(DATEADD(day, -d.DayOffset, CAST(@EndTime AS date)) AS datetime) AS Date,
           (SELECT COUNT(*) FROM tb_VirusLog WHERE VirusName = v.Name AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
                AND LogTime >= DATEADD(day, -d.DayOffset, CAST(@EndTime AS date)) AND LogTime < DATEADD(day, 1 - d.DayOffset, CAST(@EndTime AS date))
                AND LogTime <= CAST(@EndTime AS datetime)) AS Count
    FROM fn_SPN_GetTopThreat(1, @Rank, @Range, @EndTime, @UserGuid, @ReferenceKey, @UserSelection) v JOIN tb_WidgetDays d ON d.DayOffset < @Range
    ORDER BY v.Name, d.DayOffset DESC
)
GO
CREATE FUNCTION fn_Widget_GetStartTime (@Range int, @EndTime datetime) RETURNS datetime AS
BEGIN
    RETURN DATEADD(day, -@Range, CAST(@EndTime AS datetime))
END
GO
CREATE FUNCTION fn_Widget_GetTopThreatNameByTime (@StartTime datetime, @EndTime datetime, @Rank int) RETURNS TABLE AS RETURN (
    SELECT TOP (@Rank) VirusName AS Name FROM tb_VirusLog
    WHERE LogTime > CAST(@StartTime AS datetime) AND LogTime <= CAST(@EndTime AS datetime)
    GROUP BY VirusName ORDER BY COUNT(*) DESC, VirusName
)
GO
-- One virus over the window by product type and hour: a row per day (ProductType 0, the chart's categories,
-- InfectionHour the hours from the window's first day), then per product type the hours it was found in.
CREATE FUNCTION fn_CALLEDOR_GetThreatTrailDistributed (@ThreatName nvarchar(256), @Range int, @EndTime datetime, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT TOP 100 PERCENT ProductType, InfectionTime, InfectionHour, Count FROM (
        SELECT 0 AS ProductType, CAST(DATEADD(day, -DayOffset, CAST(@EndTime AS date)) AS datetime) AS InfectionTime,
               (@Range - 1 - DayOffset) * 24 AS InfectionHour, 0 AS Count
        FROM tb_WidgetDays WHERE DayOffset < @Range
        UNION ALL
        SELECT t.ProductType, DATEADD(hour, DATEDIFF(hour, DATEADD(day, 1 - @Range, CAST(@EndTime AS date)), l.LogTime), DATEADD(day, 1 - @Range, CAST(@EndTime AS date))),
               DATEDIFF(hour, DATEADD(day, 1 - @Range, CAST(@EndTime AS date)), l.LogTime), COUNT(*)
        FROM tb_VirusLog l JOIN tb_TreeNode t ON t.Guid = l.EntityGuid
        WHERE l.VirusName = @ThreatName AND t.ProductType <> 0 AND l.EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
          AND l.LogTime >= DATEADD(day, 1 - @Range, CAST(@EndTime AS date)) AND l.LogTime <= CAST(@EndTime AS datetime)
        GROUP BY t.ProductType, DATEDIFF(hour, DATEADD(day, 1 - @Range, CAST(@EndTime AS date)), l.LogTime)
    ) x ORDER BY ProductType, InfectionHour
)
GO
