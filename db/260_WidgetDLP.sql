-- DLP incidents (028 J5-J7): what the endpoints' DLP modules report, one row per incident. Channel is a
-- tb_DLPChannel id, Template the matched template's name; Severity the backend mask (134217728 high, 524288
-- medium, 2048 low, 4 info, 1 undefined: IDMapping SeverityFEDToBackend); Status 008 DLPStatus (0 new,
-- 1 in progress, 2 escalated, 3 closed); UserGUID the violator's AD object GUID.
CREATE TABLE tb_DLPChannel (Channel int NOT NULL PRIMARY KEY, Name nvarchar(128) NOT NULL)
GO
CREATE TABLE tb_DLPIncident (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EntityGuid char(36) NOT NULL,
    ReceivedTime datetime NOT NULL,
    Channel int NOT NULL,
    Template nvarchar(256) NOT NULL,
    PolicyName nvarchar(256) NULL,
    Severity int NULL,
    Status int NOT NULL DEFAULT 0,
    UserName nvarchar(256) NULL,
    Domain nvarchar(256) NULL,
    UserGUID varchar(64) NULL,
    Manager nvarchar(256) NULL,
    FileName nvarchar(512) NULL,
    Description nvarchar(max) NULL
)
GO
-- Who downloaded an incident's file, and how it ended (Result NULL while not known).
CREATE TABLE tb_DLPFileDownloadLog (
    LogID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IncidentID int NOT NULL,
    UserGuid char(36) NOT NULL,
    DownloadTime datetime NOT NULL,
    Result int NULL
)
GO
-- The key of the chart bucket that a time lies in: @Unit 0 hour, 1 three hours, 2 day, 3 week (Sunday to Saturday, keyed
-- by its Monday as the widgets key it: the day + 1 - its day of the week), 4 month.
CREATE FUNCTION fn_DLP_BucketStart (@Time datetime, @Unit int) RETURNS datetime AS
BEGIN
    RETURN CASE @Unit WHEN 0 THEN DATEADD(hour, DATEDIFF(hour, 0, @Time), 0)
                      WHEN 1 THEN DATEADD(hour, DATEDIFF(hour, 0, @Time) / 3 * 3, 0)
                      WHEN 3 THEN DATEADD(day, 2 - DATEPART(weekday, @Time), DATEADD(day, DATEDIFF(day, 0, @Time), 0))
                      WHEN 4 THEN DATEADD(month, DATEDIFF(month, 0, @Time), 0)
                      ELSE DATEADD(day, DATEDIFF(day, 0, @Time), 0) END
END
GO
-- The incidents of a window from the endpoints in the widget's scope, with the channel's name and the bucket of each.
CREATE FUNCTION fn_DLP_Incidents (@StartTime datetime, @EndTime datetime, @Unit int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT i.ID, i.Channel, c.Name, i.Template, i.UserName, i.EntityGuid, i.Severity, i.Status, i.UserGUID,
           fn_DLP_BucketStart(i.ReceivedTime, @Unit) AS Bucket
    FROM tb_DLPIncident i LEFT JOIN tb_DLPChannel c ON c.Channel = i.Channel
    WHERE i.ReceivedTime >= CAST(@StartTime AS datetime) AND i.ReceivedTime <= CAST(@EndTime AS datetime) AND i.EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
)
GO
-- The incidents of a window by channel: the @TopX channels with the most incidents keep theirs (all when @TopX is
-- 0 or less), the others count as channel -1 'Others' when @DisplayOther is 1 and are left out when not.
-- @Template keeps one template's incidents (NULL for all).
CREATE FUNCTION fn_DLP_TopChannels (@StartTime datetime, @EndTime datetime, @Unit int, @TopX int, @DisplayOther int, @Template nvarchar(256), @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT CASE WHEN r.rn <= @TopX OR @TopX <= 0 THEN i.Channel WHEN @DisplayOther = 1 THEN -1 END AS Channel,
           CASE WHEN r.rn <= @TopX OR @TopX <= 0 THEN i.Name ELSE 'Others' END AS Name, i.Bucket
    FROM fn_DLP_Incidents(@StartTime, @EndTime, @Unit, @UserGuid, @ReferenceKey, @UserSelection) i
    JOIN (SELECT Channel, ROW_NUMBER() OVER (ORDER BY COUNT(*) DESC, Channel) AS rn FROM fn_DLP_Incidents(@StartTime, @EndTime, @Unit, @UserGuid, @ReferenceKey, @UserSelection)
          WHERE @Template IS NULL OR Template = @Template GROUP BY Channel) r ON r.Channel = i.Channel
    WHERE @Template IS NULL OR i.Template = @Template
)
GO
-- The same by template; @Channel keeps one channel's incidents (NULL for all).
CREATE FUNCTION fn_DLP_TopTemplates (@StartTime datetime, @EndTime datetime, @Unit int, @TopX int, @DisplayOther int, @Channel int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT CASE WHEN r.rn <= @TopX OR @TopX <= 0 THEN i.Template WHEN @DisplayOther = 1 THEN 'Others' END AS Template, i.Bucket
    FROM fn_DLP_Incidents(@StartTime, @EndTime, @Unit, @UserGuid, @ReferenceKey, @UserSelection) i
    JOIN (SELECT Template, ROW_NUMBER() OVER (ORDER BY COUNT(*) DESC, Template) AS rn FROM fn_DLP_Incidents(@StartTime, @EndTime, @Unit, @UserGuid, @ReferenceKey, @UserSelection)
          WHERE @Channel IS NULL OR Channel = @Channel GROUP BY Template) r ON r.Template = i.Template
    WHERE @Channel IS NULL OR i.Channel = @Channel
)
GO
-- The charts' rows: flag 0 the totals, flag 1 the count of each bucket (startTime, of @ViewType: 0 hour, 1 three
-- hours, 2 day, 3 week, 4 month). Columns: flag, channel, name, template, startTime, count.
CREATE FUNCTION fn_DLP_ChannelViolations (@StartTime datetime, @EndTime datetime, @TopX int, @ViewType int, @DisplayOther int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT 0 AS flag, Channel AS channel, MAX(Name) AS name, NULL AS template, NULL AS startTime, COUNT(*) AS count
    FROM fn_DLP_TopChannels(@StartTime, @EndTime, @ViewType, @TopX, @DisplayOther, NULL, @UserGuid, @ReferenceKey, @UserSelection) WHERE Channel IS NOT NULL GROUP BY Channel
    UNION ALL
    SELECT 1, Channel, MAX(Name), NULL, CAST(Bucket AS datetime), COUNT(*)
    FROM fn_DLP_TopChannels(@StartTime, @EndTime, @ViewType, @TopX, @DisplayOther, NULL, @UserGuid, @ReferenceKey, @UserSelection) WHERE Channel IS NOT NULL GROUP BY Channel, Bucket
)
GO
CREATE FUNCTION fn_DLP_ChannelViolationCntByLine (@StartTime datetime, @EndTime datetime, @ViewType int, @Channel int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT 0 AS flag, @Channel AS channel, NULL AS name, NULL AS template, NULL AS startTime, COUNT(*) AS count
    FROM fn_DLP_Incidents(@StartTime, @EndTime, @ViewType, @UserGuid, @ReferenceKey, @UserSelection) WHERE Channel = @Channel
    UNION ALL
    SELECT 1, Channel, MAX(Name), NULL, CAST(Bucket AS datetime), COUNT(*)
    FROM fn_DLP_Incidents(@StartTime, @EndTime, @ViewType, @UserGuid, @ReferenceKey, @UserSelection) WHERE Channel = @Channel GROUP BY Channel, Bucket
)
GO
CREATE FUNCTION fn_DLP_TopTemplateByChannelPie (@StartTime datetime, @EndTime datetime, @TopX int, @Channel int, @DisplayOther int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT 0 AS flag, @Channel AS channel, NULL AS name, NULL AS template, NULL AS startTime, COUNT(*) AS count
    FROM fn_DLP_Incidents(@StartTime, @EndTime, 2, @UserGuid, @ReferenceKey, @UserSelection) WHERE Channel = @Channel
    UNION ALL
    SELECT 1, @Channel, NULL, Template, NULL, COUNT(*)
    FROM fn_DLP_TopTemplates(@StartTime, @EndTime, 2, @TopX, @DisplayOther, @Channel, @UserGuid, @ReferenceKey, @UserSelection) WHERE Template IS NOT NULL GROUP BY Template
)
GO
CREATE FUNCTION fn_DLP_TemplateMatchByBar (@StartTime datetime, @EndTime datetime, @ViewType int, @TopX int, @Channel int, @DisplayOther int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT 0 AS flag, @Channel AS channel, NULL AS name, Template AS template, NULL AS startTime, COUNT(*) AS count
    FROM fn_DLP_TopTemplates(@StartTime, @EndTime, @ViewType, @TopX, @DisplayOther, @Channel, @UserGuid, @ReferenceKey, @UserSelection) WHERE Template IS NOT NULL GROUP BY Template
    UNION ALL
    SELECT 1, @Channel, NULL, Template, CAST(Bucket AS datetime), COUNT(*)
    FROM fn_DLP_TopTemplates(@StartTime, @EndTime, @ViewType, @TopX, @DisplayOther, @Channel, @UserGuid, @ReferenceKey, @UserSelection) WHERE Template IS NOT NULL GROUP BY Template, Bucket
)
GO
CREATE FUNCTION fn_DLP_TemplateViolators (@StartTime datetime, @EndTime datetime, @TopX int, @ViewType int, @DisplayOther int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT 0 AS flag, NULL AS channel, NULL AS name, Template AS template, NULL AS startTime, COUNT(*) AS count
    FROM fn_DLP_TopTemplates(@StartTime, @EndTime, @ViewType, @TopX, @DisplayOther, NULL, @UserGuid, @ReferenceKey, @UserSelection) WHERE Template IS NOT NULL GROUP BY Template
    UNION ALL
    SELECT 1, NULL, NULL, Template, CAST(Bucket AS datetime), COUNT(*)
    FROM fn_DLP_TopTemplates(@StartTime, @EndTime, @ViewType, @TopX, @DisplayOther, NULL, @UserGuid, @ReferenceKey, @UserSelection) WHERE Template IS NOT NULL GROUP BY Template, Bucket
)
GO
CREATE FUNCTION fn_DLP_TemplateMatchByLine (@StartTime datetime, @EndTime datetime, @ViewType int, @Template nvarchar(256), @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT 0 AS flag, NULL AS channel, NULL AS name, @Template AS template, NULL AS startTime, COUNT(*) AS count
    FROM fn_DLP_Incidents(@StartTime, @EndTime, @ViewType, @UserGuid, @ReferenceKey, @UserSelection) WHERE Template = @Template
    UNION ALL
    SELECT 1, NULL, NULL, Template, CAST(Bucket AS datetime), COUNT(*)
    FROM fn_DLP_Incidents(@StartTime, @EndTime, @ViewType, @UserGuid, @ReferenceKey, @UserSelection) WHERE Template = @Template GROUP BY Template, Bucket
)
GO
CREATE FUNCTION fn_DLP_TopChannelByTemplatePie (@StartTime datetime, @EndTime datetime, @TopX int, @Template nvarchar(256), @DisplayOther int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT 0 AS flag, NULL AS channel, NULL AS name, @Template AS template, NULL AS startTime, COUNT(*) AS count
    FROM fn_DLP_Incidents(@StartTime, @EndTime, 2, @UserGuid, @ReferenceKey, @UserSelection) WHERE Template = @Template
    UNION ALL
    SELECT 1, Channel, MAX(Name), @Template, NULL, COUNT(*)
    FROM fn_DLP_TopChannels(@StartTime, @EndTime, 2, @TopX, @DisplayOther, @Template, @UserGuid, @ReferenceKey, @UserSelection) WHERE Channel IS NOT NULL GROUP BY Channel
)
GO
CREATE FUNCTION fn_DLP_TopChannelByTemplateBar (@StartTime datetime, @EndTime datetime, @ViewType int, @TopX int, @Template nvarchar(256), @DisplayOther int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT 0 AS flag, Channel AS channel, MAX(Name) AS name, @Template AS template, NULL AS startTime, COUNT(*) AS count
    FROM fn_DLP_TopChannels(@StartTime, @EndTime, @ViewType, @TopX, @DisplayOther, @Template, @UserGuid, @ReferenceKey, @UserSelection) WHERE Channel IS NOT NULL GROUP BY Channel
    UNION ALL
    SELECT 1, Channel, MAX(Name), @Template, CAST(Bucket AS datetime), COUNT(*)
    FROM fn_DLP_TopChannels(@StartTime, @EndTime, @ViewType, @TopX, @DisplayOther, @Template, @UserGuid, @ReferenceKey, @UserSelection) WHERE Channel IS NOT NULL GROUP BY Channel, Bucket
)
GO
-- The violators with the most incidents (@TypeX 1: endpoints by name, else users), of a channel / of a template.
CREATE FUNCTION fn_DLP_TopViolatorByChannel (@StartTime datetime, @EndTime datetime, @TopX int, @TypeX int, @Channel int, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT TOP (@TopX) CASE WHEN @TypeX = 1 THEN t.DisplayName ELSE i.UserName END AS typename, COUNT(*) AS count
    FROM fn_DLP_Incidents(@StartTime, @EndTime, 2, @UserGuid, @ReferenceKey, @UserSelection) i LEFT JOIN tb_TreeNode t ON t.Guid = i.EntityGuid
    WHERE i.Channel = @Channel GROUP BY CASE WHEN @TypeX = 1 THEN t.DisplayName ELSE i.UserName END ORDER BY COUNT(*) DESC, 1
)
GO
CREATE FUNCTION fn_DLP_TopViolatorByTemplate (@StartTime datetime, @EndTime datetime, @TopX int, @TypeX int, @Template nvarchar(256), @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT TOP (@TopX) CASE WHEN @TypeX = 1 THEN t.DisplayName ELSE i.UserName END AS typename, COUNT(*) AS count
    FROM fn_DLP_Incidents(@StartTime, @EndTime, 2, @UserGuid, @ReferenceKey, @UserSelection) i LEFT JOIN tb_TreeNode t ON t.Guid = i.EntityGuid
    WHERE i.Template = @Template GROUP BY CASE WHEN @TypeX = 1 THEN t.DisplayName ELSE i.UserName END ORDER BY COUNT(*) DESC, 1
)
GO
-- Incidents per violator and severity, the @TopX violators with the most; @Severities the masks to count (comma
-- separated). A compliance officer (@UserRole 1) sees every violator, anyone else only the incidents of @UserGuid
-- (the viewer's own AD object); @UserScope does not narrow it further.
CREATE FUNCTION fn_DLP_UserStatus (@StartTime varchar(32), @EndTime varchar(32), @TopX int, @UserGuid varchar(64), @UserScope int, @Severities varchar(256), @UserRole int) RETURNS TABLE AS RETURN (
    SELECT TOP (@TopX) MAX(UserName) AS typename, UserGUID AS ADObjectGuid, COUNT(*) AS total,
           SUM(CASE WHEN Severity = 134217728 THEN 1 ELSE 0 END) AS high, SUM(CASE WHEN Severity = 524288 THEN 1 ELSE 0 END) AS medium,
           SUM(CASE WHEN Severity = 2048 THEN 1 ELSE 0 END) AS low, SUM(CASE WHEN Severity = 4 THEN 1 ELSE 0 END) AS info,
           SUM(CASE WHEN Severity = 1 OR Severity IS NULL THEN 1 ELSE 0 END) AS undefined
    FROM tb_DLPIncident
    WHERE ReceivedTime >= CAST(@StartTime AS datetime) AND ReceivedTime <= CAST(@EndTime AS datetime)
      AND (@UserRole = 1 OR UserGUID = @UserGuid)
      AND ',' + @Severities + ',' LIKE '%,' + CAST(ISNULL(Severity, 1) AS varchar(16)) + ',%'
    GROUP BY UserGUID ORDER BY COUNT(*) DESC, 1
)
GO
-- The incidents list, newest first: a compliance officer (@UserRole 1) sees all, anyone else those of @LoginID.
-- @ID (incident IDs, comma separated) fetches those only; @Severity is a set of masks.
CREATE PROCEDURE sp_DLP_GetIncidentsList @LoginID char(36), @UserRole int, @StartDate datetime = NULL, @EndDate datetime = NULL, @ID varchar(max) = NULL,
    @Status int = NULL, @UserGUID char(36) = NULL, @UserScope int = NULL, @SearchDomain nvarchar(256) = NULL, @SearchName nvarchar(256) = NULL, @Severity int = NULL AS
SELECT ID, ReceivedTime, Severity, PolicyName, Status, UserName, Manager
FROM tb_DLPIncident
WHERE (@UserRole = 1 OR UserGUID = @LoginID)
  AND (@StartDate IS NULL OR ReceivedTime >= @StartDate) AND (@EndDate IS NULL OR ReceivedTime <= @EndDate)
  AND (@ID IS NULL OR ',' + @ID + ',' LIKE '%,' + CAST(ID AS varchar(16)) + ',%')
  AND (@Status IS NULL OR Status = @Status) AND (@UserGUID IS NULL OR UserGUID = @UserGUID)
  AND (@SearchDomain IS NULL OR Domain LIKE '%' + @SearchDomain + '%') AND (@SearchName IS NULL OR UserName LIKE '%' + @SearchName + '%')
  AND (@Severity IS NULL OR (ISNULL(Severity, 1) & @Severity) <> 0)
ORDER BY ReceivedTime DESC, ID DESC
GO
-- The AD object GUID of a DOMAIN\user account (from the last AD user sync), NULL when unknown.
CREATE FUNCTION fn_AD_GetADObjectGUIDByDomainUserName (@DomainUserName nvarchar(576)) RETURNS varchar(64) AS
BEGIN
    RETURN (SELECT TOP 1 ObjGUID FROM tb_AD_AllUserTmp WHERE Domain + '\' + SAMAccountName = @DomainUserName)
END
GO
-- C&C callbacks (028 J8) that the products report: which endpoint (client host) called which C&C destination
-- (DestinationFormat 0 IP, 1 URL, 2 domain, 3 e-mail), found where (country, city), by which log kind (MsgType,
-- 028 CnCMessageType) and detection source (the C&C list that knew it). MsgLogID is the product's log ID.
CREATE TABLE tb_CnCLog (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EntityGuid char(36) NOT NULL,
    ClientHostName nvarchar(256) NOT NULL,
    LogReceivedTime datetime NOT NULL,
    CnCDestination nvarchar(512) NOT NULL,
    DestinationFormat int NOT NULL,
    Country nvarchar(64) NULL,
    City nvarchar(64) NULL,
    MsgType int NOT NULL,
    MsgLogID int NOT NULL,
    DetectionSource varchar(36) NOT NULL
)
GO
-- The C&C logs of the scope, from @Source ('' or '__ALL__' for every source).
CREATE FUNCTION fn_CnC_Logs (@UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int, @Source varchar(36)) RETURNS TABLE AS RETURN (
    SELECT l.*, t.ProductType FROM tb_CnCLog l LEFT JOIN tb_TreeNode t ON t.Guid = l.EntityGuid
    WHERE l.EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
      AND (ISNULL(@Source, '') IN ('', '__ALL__') OR l.DetectionSource = @Source)
)
GO
-- The @TopX endpoints (@GroupType 1) or C&C destinations (else) with the most callbacks in the window.
CREATE FUNCTION fn_CnCEventAffectedInfo (@GroupType int, @RootNodeGuid char(36), @UserGuid char(36), @Range int, @TopX int, @EndTime datetime,
    @ReferenceKey varchar(256), @UserSelection int, @Source varchar(36)) RETURNS TABLE AS RETURN (
    SELECT TOP (@TopX) CASE WHEN @GroupType = 1 THEN ClientHostName ELSE MAX(ClientHostName) END AS CnCAffectedIdentity,
           CASE WHEN @GroupType = 1 THEN MAX(CnCDestination) ELSE CnCDestination END AS CnCObject,
           COUNT(*) AS CnCEvents, COUNT(DISTINCT ClientHostName) AS CnCAffectedIdentityNo, COUNT(DISTINCT CnCDestination) AS CnCObjectNo,
           MAX(City) AS Cities, CAST(MAX(ProductType) AS varchar(16)) AS Products, MAX(DestinationFormat) AS CnCType, MAX(DetectionSource) AS CnCDetectionSource
    FROM fn_CnC_Logs(@UserGuid, @ReferenceKey, @UserSelection, @Source)
    WHERE LogReceivedTime > DATEADD(day, -@Range, CAST(@EndTime AS datetime)) AND LogReceivedTime <= CAST(@EndTime AS datetime)
    GROUP BY CASE WHEN @GroupType = 1 THEN ClientHostName ELSE CnCDestination END
    ORDER BY COUNT(*) DESC, 1
)
GO
-- The endpoints with callbacks in the window, a page from @StartIndex (1-based); @TotalCount all of them.
CREATE PROCEDURE sp_CnC_GetHostList @UserGuid char(36), @StartDate datetime, @EndDate datetime, @ReferenceKey varchar(256), @UserSelection int,
    @DetectionSource varchar(36) = NULL, @StartIndex int = 1, @PageSize int = 1000, @TotalCount int OUTPUT AS
BEGIN
    SELECT @TotalCount = COUNT(DISTINCT ClientHostName) FROM fn_CnC_Logs(@UserGuid, @ReferenceKey, @UserSelection, @DetectionSource)
    WHERE LogReceivedTime >= @StartDate AND LogReceivedTime <= @EndDate
    SELECT ClientHostName AS CnCInfectedClient, MAX(EntityGuid) AS EntityGuid, COUNT(*) AS CnCEvents, COUNT(DISTINCT CnCDestination) AS CnCObjectNo,
           MAX(LogReceivedTime) AS LatestCallbackTime
    FROM fn_CnC_Logs(@UserGuid, @ReferenceKey, @UserSelection, @DetectionSource)
    WHERE LogReceivedTime >= @StartDate AND LogReceivedTime <= @EndDate
    GROUP BY ClientHostName ORDER BY COUNT(*) DESC, ClientHostName
    OFFSET @StartIndex - 1 ROWS FETCH NEXT @PageSize ROWS ONLY
END
GO
-- The callbacks of the window, newest first: of an endpoint (@GroupType 1) or a destination (2) named by
-- @GroupValue, or the ones listed in @ID (comma separated).
CREATE FUNCTION fn_CnC_Events (@UserGuid char(36), @StartDate datetime, @EndDate datetime, @ID varchar(max), @ReferenceKey varchar(256), @UserSelection int,
    @DetectionSource varchar(36), @GroupType char(1), @GroupValue nvarchar(512)) RETURNS TABLE AS RETURN (
    SELECT ID, LogReceivedTime, ClientHostName AS CnCInfectedClient, CnCDestination, DestinationFormat AS SLF_CCCA_DestinationFormat,
           Country AS SLF_CnCServer_Country, City AS SLF_CnCServer_City, MsgType AS SLF_MsgType, MsgLogID, DetectionSource
    FROM fn_CnC_Logs(@UserGuid, @ReferenceKey, @UserSelection, @DetectionSource)
    WHERE (@StartDate IS NULL OR LogReceivedTime >= @StartDate) AND (@EndDate IS NULL OR LogReceivedTime <= @EndDate)
      AND (@ID IS NULL OR ',' + @ID + ',' LIKE '%,' + CAST(ID AS varchar(16)) + ',%')
      AND (ISNULL(@GroupType, '') = '' OR (@GroupType = '1' AND ClientHostName = @GroupValue) OR (@GroupType = '2' AND CnCDestination = @GroupValue))
)
GO
CREATE PROCEDURE sp_CnC_GetEventList @UserGuid char(36), @StartDate datetime = NULL, @EndDate datetime = NULL, @ID varchar(max) = NULL,
    @ReferenceKey varchar(256) = NULL, @UserSelection int = 0, @DetectionSource varchar(36) = NULL, @GroupType char(1) = NULL, @GroupValue nvarchar(512) = NULL AS
SELECT * FROM fn_CnC_Events(@UserGuid, @StartDate, @EndDate, @ID, @ReferenceKey, @UserSelection, @DetectionSource, @GroupType, @GroupValue)
ORDER BY LogReceivedTime DESC, ID DESC
GO
CREATE PROCEDURE sp_CnC_GetTotalCount @UserGuid char(36), @StartDate datetime = NULL, @EndDate datetime = NULL, @ID varchar(max) = NULL,
    @ReferenceKey varchar(256) = NULL, @UserSelection int = 0, @DetectionSource varchar(36) = NULL, @GroupType char(1) = NULL, @GroupValue nvarchar(512) = NULL AS
SELECT COUNT(*) AS TotalCount FROM fn_CnC_Events(@UserGuid, @StartDate, @EndDate, @ID, @ReferenceKey, @UserSelection, @DetectionSource, @GroupType, @GroupValue)
GO
-- The C&C destinations called in the last @iDayRange days.
CREATE PROCEDURE sp_CnC_GetCnCObjectList @RootNodeGUID char(36), @UserGUID char(36), @iDayRange int, @ReferenceKey varchar(256), @UserSelection int AS
SELECT CnCDestination, COUNT(*) AS CnCEvents FROM fn_CnC_Logs(@UserGUID, @ReferenceKey, @UserSelection, '')
WHERE LogReceivedTime > DATEADD(day, -@iDayRange, GETDATE())
GROUP BY CnCDestination ORDER BY COUNT(*) DESC, CnCDestination
GO
-- Per day of the last @iDayRange days, the endpoints that called @strCnCTarget ('__ALL__' for any), at most ten a day,
-- with how many there were that day. LogReceivedDate is the day.
CREATE PROCEDURE sp_CnC_GetCnCAffectedIdentity @RootNodeGUID char(36), @UserGUID char(36), @iDayRange int, @ReferenceKey varchar(256), @UserSelection int,
    @strCnCTarget nvarchar(512) AS
SELECT LogReceivedDate, SLF_ClientHostName, TotalClientCountInDate FROM (
    SELECT CAST(Day AS datetime) AS LogReceivedDate, ClientHostName AS SLF_ClientHostName,
           COUNT(*) OVER (PARTITION BY Day) AS TotalClientCountInDate, ROW_NUMBER() OVER (PARTITION BY Day ORDER BY ClientHostName) AS rn
    FROM (SELECT DISTINCT DATEADD(day, DATEDIFF(day, 0, LogReceivedTime), 0) AS Day, ClientHostName FROM fn_CnC_Logs(@UserGUID, @ReferenceKey, @UserSelection, '')
          WHERE LogReceivedTime > DATEADD(day, -@iDayRange, GETDATE()) AND (@strCnCTarget = '__ALL__' OR CnCDestination = @strCnCTarget)) d
) x WHERE rn <= 10 ORDER BY LogReceivedDate, SLF_ClientHostName
GO
-- The product servers of the scope and their state (the server status widget).
CREATE FUNCTION fn_ServerDetailStatusInfo (@UserGuid char(36), @RootNodeGUID char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT s.Guid AS ServerID, s.DisplayName AS ServerName, s.ProductType, ISNULL(e.ConnectionStatus, 0) AS ConnectionStatus, e.ProductVersion
    FROM tb_TreeNode s LEFT JOIN tb_EntityInfo e ON e.EntityGuid = s.Guid
    WHERE s.Type = 2 AND s.Guid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
)
GO
-- Hosts seen in network threat logs (028 J9): the address of interest, which product logged it and when, how severe.
CREATE TABLE tb_CompromisedHostLog (
    LogID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EntityGuid char(36) NOT NULL,
    InterestedIP varchar(64) NOT NULL,
    HostName nvarchar(256) NULL,
    LogGenDatetime datetime NOT NULL,
    Severity int NOT NULL,
    ProductID int NOT NULL,
    ProductGUID char(36) NOT NULL,
    LogNativeID int NOT NULL,
    LogType int NOT NULL
)
GO
-- The addresses with logs of at least @LowestSev in the window: the @TopX with the most logs (@mode 0) or the latest
-- (else). @MaxTbIds: the newest log ID now, so that the detail pages see the same logs.
CREATE PROCEDURE sp_QueryCompromisedHostLogSummary @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int, @EndTime datetime, @DayRange int,
    @mode int, @TopX int, @LowestSev int, @MaxTbIds varchar(83) OUTPUT AS
BEGIN
    SELECT @MaxTbIds = CAST(ISNULL(MAX(LogID), 0) AS varchar(16)) FROM tb_CompromisedHostLog
    SELECT TOP (@TopX) InterestedIP, COUNT(*) AS LogCount, MAX(LogGenDatetime) AS LatestDetectionTime
    FROM tb_CompromisedHostLog
    WHERE EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection)) AND Severity >= @LowestSev
      AND LogGenDatetime > DATEADD(day, -@DayRange, @EndTime) AND LogGenDatetime <= @EndTime
    GROUP BY InterestedIP
    ORDER BY CASE WHEN @mode = 0 THEN COUNT(*) ELSE 0 END DESC, MAX(LogGenDatetime) DESC, InterestedIP
END
GO
-- One address's logs up to @MaxTbIds, rows @PageStartId to @PageEndId (1-based) sorted by @SortColumnId.
CREATE PROCEDURE sp_QueryCompromisedHostLogDetail @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int, @InterestedIP varchar(64), @LowestSev int,
    @EndTime datetime, @DayRange int, @MaxTbIds varchar(83), @PageStartId int, @PageEndId int, @SortAsc int, @SortColumnId varchar(32) AS
SELECT LogID, InterestedIP, LogGenDatetime, Severity, ProductID, ProductGUID, LogNativeID, LogType
FROM tb_CompromisedHostLog
WHERE InterestedIP = @InterestedIP AND LogID <= CAST(@MaxTbIds AS int) AND Severity >= @LowestSev
  AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
  AND LogGenDatetime > DATEADD(day, -@DayRange, @EndTime) AND LogGenDatetime <= @EndTime
ORDER BY CASE WHEN @SortAsc = 1 THEN CASE @SortColumnId WHEN 'Severity' THEN Severity WHEN 'LogType' THEN LogType ELSE NULL END END ASC,
         CASE WHEN @SortAsc = 0 THEN CASE @SortColumnId WHEN 'Severity' THEN Severity WHEN 'LogType' THEN LogType ELSE NULL END END DESC,
         CASE WHEN @SortAsc = 1 THEN LogGenDatetime END ASC, CASE WHEN @SortAsc = 0 THEN LogGenDatetime END DESC, LogID
OFFSET @PageStartId - 1 ROWS FETCH NEXT @PageEndId - @PageStartId + 1 ROWS ONLY
GO
-- Potentially compromised hosts: every address with logs in the window that the user reaches, the latest first,
-- rows @StartId to @EndId (1-based); @Criteria ('' for all) is a part of the address or host name to look for.
-- With @QueryTotalCount 1, @TotalCount counts them all.
CREATE PROCEDURE sp_PCH_QueryOverallHosts @UserGuid char(36), @EndTime datetime, @DayRange int, @Criteria nvarchar(256), @StartId int, @EndId int,
    @QueryTotalCount int, @TotalCount int OUTPUT AS
BEGIN
    IF @QueryTotalCount = 1
        SELECT @TotalCount = COUNT(DISTINCT InterestedIP) FROM tb_CompromisedHostLog
        WHERE EntityGuid IN (SELECT Guid FROM fn_ACL_AccessibleNodes(@UserGuid, 0)) AND LogGenDatetime > DATEADD(day, -@DayRange, @EndTime)
          AND LogGenDatetime <= @EndTime AND (ISNULL(@Criteria, '') = '' OR InterestedIP LIKE '%' + @Criteria + '%' OR HostName LIKE '%' + @Criteria + '%')
    SELECT InterestedIP, MAX(HostName) AS HostName, COUNT(*) AS LogCount, MAX(Severity) AS HighestSeverity, MAX(LogGenDatetime) AS LatestDetectionTime
    FROM tb_CompromisedHostLog
    WHERE EntityGuid IN (SELECT Guid FROM fn_ACL_AccessibleNodes(@UserGuid, 0)) AND LogGenDatetime > DATEADD(day, -@DayRange, @EndTime)
      AND LogGenDatetime <= @EndTime AND (ISNULL(@Criteria, '') = '' OR InterestedIP LIKE '%' + @Criteria + '%' OR HostName LIKE '%' + @Criteria + '%')
    GROUP BY InterestedIP ORDER BY MAX(LogGenDatetime) DESC, InterestedIP
    OFFSET @StartId - 1 ROWS FETCH NEXT @EndId - @StartId + 1 ROWS ONLY
END
GO
-- The console's DLP compliance officers (008 Global.ROLE_DLP_COMPLIANCE_OFFICER): the role the DLP widgets check.
INSERT INTO tb_Account (Guid, ID, DisplayName, CreatorGuid, CMGuid, Category, Type, CreateTime)
VALUES ('6E9A1D7F-2B3C-4D5E-8F90-A1B2C3D4E5F6', 'DLP_Compliance_Officer', 'DLP compliance officers', NULL, NULL, 2, 2, GETDATE())
GO
