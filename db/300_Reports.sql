-- Report wizard (023, 024): report templates, subscriptions (CM 5.0 in tb_ReportSubscriptionTask, CM 2.5/3.0 in
-- tb_ReportScheduleTask), report instances and the engine's task queue, with the views and procedures of the list
-- pages. RPT_Version is 024 TemplateVersion (0 CM 2.5, 1 CM 3.0, 2 CM 5.0); RPT_Frequency ScheduleType (0 one-time,
-- 100 daily, 200 weekly, 300 monthly); RPT_Status of an instance InstanceStatus (410 submitted .. 110 complete);
-- RPT_Stop of a subscription ProfileStatus (0 enabled, 1 disabled); the columns of each table and view stand in the
-- order of 024's column enums (SubscriptionTable, ScheduleTaskTable, InstanceView, OnetimeView, ScheduleView).
CREATE TABLE tb_ReportTemplate (RPT_TemplateID int NOT NULL PRIMARY KEY, RPT_TemplateName nvarchar(256) NOT NULL)
GO
INSERT INTO tb_ReportTemplate VALUES (1, 'Virus summary')
INSERT INTO tb_ReportTemplate VALUES (2, 'Top 10 infected computers')
GO
CREATE TABLE tb_ReportCustomTemplate (
    RPT_TemplateID char(36) NOT NULL PRIMARY KEY,
    RPT_TemplateName nvarchar(256) NOT NULL,
    RPT_TemplateDescription nvarchar(256) NULL,
    RPT_TemplateLocation nvarchar(256) NOT NULL,
    RPT_Creator nvarchar(256) NOT NULL,
    RPT_ModifiedUser nvarchar(256) NULL,
    RPT_LastUpdatedDate datetime NOT NULL
)
GO
CREATE TABLE tb_ReportSubscriptionToTemplates (RPT_SubscriptionID char(36) NOT NULL, RPT_TemplateID char(36) NOT NULL)
GO
CREATE TABLE tb_ReportSubscriptionTask (
    RPT_SubscriptionID char(36) NOT NULL PRIMARY KEY,
    RPT_Name nvarchar(256) NOT NULL,
    RPT_Version int NOT NULL,
    RPT_CreatedDate datetime NOT NULL,
    RPT_LastSubmittedDate datetime NULL,
    RPT_NextSubmitDate datetime NULL,
    RPT_EntityInfos image NULL,
    RPT_Format int NOT NULL,
    RPT_Frequency int NOT NULL,
    RPT_FrequencyEveryX int NOT NULL,
    RPT_FrequencyOption int NOT NULL,
    RPT_IsUseCalendarDay smallint NOT NULL,
    RPT_EnableAttachment smallint NOT NULL,
    RPT_Recipients image NULL,
    RPT_Issuer nvarchar(256) NOT NULL,
    RPT_Stop smallint NOT NULL DEFAULT 0,
    RPT_ExtensibleParameter image NULL,
    RPT_Creator nvarchar(256) NULL,
    RPT_CascadingFlag int NOT NULL DEFAULT 0,
    RPT_DMServerID int NOT NULL DEFAULT 0,
    RPT_Description nvarchar(256) NULL,
    RPT_LatestUpdateStamp datetime NULL,
    RPT_NotificationSubject nvarchar(256) NULL,
    RPT_NotificationBody nvarchar(2048) NULL
)
GO
-- CM 2.5 tasks name one template (RPT_TemplateID <> 0), CM 3.0 tasks a list (RPT_TemplateNameList); RPT_Recurrence 0 is one-time.
CREATE TABLE tb_ReportScheduleTask (
    RPT_ID char(36) NOT NULL PRIMARY KEY,
    RPT_TemplateID int NOT NULL,
    RPT_CreatedDate datetime NOT NULL,
    RPT_Recurrence int NOT NULL,
    RPT_EveryX int NOT NULL,
    RPT_IssureDateInX int NOT NULL,
    RPT_StartDate datetime NULL,
    RPT_EndDate datetime NULL,
    RPT_SubmitDate datetime NULL,
    RPT_LastSubmitTime datetime NULL,
    RPT_NextSubmitTime datetime NULL,
    RPT_IssureUser nvarchar(256) NOT NULL,
    RPT_Format int NOT NULL,
    RPT_ParameterTemplate image NULL,
    RPT_NodeInfo image NULL,
    RPT_DateRangeType int NOT NULL DEFAULT 0,
    RPT_ListSubmitTimeStmp datetime NULL,
    RPT_IsAutoPurged int NOT NULL DEFAULT 0,
    RPT_AutoPurgeNumber int NOT NULL DEFAULT 0,
    RPT_Stop int NOT NULL DEFAULT 0,
    RPT_IsUseCalendarDay int NOT NULL,
    RPT_IP_SettingType int NOT NULL,
    RPT_IP_FIELD_1 varchar(64) NULL,
    RPT_IP_FIELD_2 varchar(64) NULL,
    RPT_IsAttach smallint NOT NULL,
    RPT_Name nvarchar(256) NOT NULL,
    RPT_Description nvarchar(256) NULL,
    RPT_TemplateNameList image NULL,
    RPT_MailList image NULL,
    RPT_LatestModifyTime datetime NULL
)
GO
CREATE TABLE tb_ReportInstance (
    RPT_InstanceID char(36) NOT NULL PRIMARY KEY,
    RPT_SubscriptionID char(36) NOT NULL,
    RPT_Name nvarchar(256) NOT NULL,
    RPT_IsSchedule smallint NOT NULL,
    RPT_Format int NOT NULL,
    RPT_DateFrom datetime NULL,
    RPT_DateTo datetime NULL,
    RPT_SubmittedTime datetime NOT NULL,
    RPT_Status int NOT NULL,
    RPT_CompletedTime datetime NULL,
    RPT_InstanceLocation nvarchar(512) NULL,
    RPT_Size int NOT NULL DEFAULT 0
)
GO
CREATE TABLE TB_ReportTaskQueue (
    RPT_ID char(36) NOT NULL,
    RPT_GenDate datetime NOT NULL,
    RPT_IssueUser nvarchar(256) NOT NULL,
    RPT_RetryCount int NOT NULL,
    RPT_LoginToken nvarchar(256) NULL,
    RPT_NodeInfo image NULL,
    RPT_ParameterTemplate image NULL,
    RPT_MailList image NULL,
    RPT_IsNeedAttacheInMail smallint NOT NULL
)
GO
-- Reports and instances deleted here that a cascading parent server is told of (RPT_Type 024 ReportType, RPT_Status 0 pending).
CREATE TABLE tb_ReportDelQueue (RPT_ID varchar(36) NOT NULL, RPT_SubmitTime datetime NOT NULL, RPT_Type int NOT NULL, RPT_Status int NOT NULL)
GO
-- Every subscription's version, name and owner, CM 5.0 and earlier.
CREATE VIEW v_ReportSubscriptions AS
SELECT RPT_SubscriptionID AS RPT_ID, RPT_Name, RPT_Description, RPT_Version, RPT_Frequency, RPT_FrequencyEveryX, RPT_FrequencyOption,
       RPT_LastSubmittedDate, RPT_NextSubmitDate, RPT_Stop, RPT_CreatedDate, RPT_Issuer, RPT_IsUseCalendarDay, RPT_LatestUpdateStamp AS RPT_LatestUpdateTime
FROM tb_ReportSubscriptionTask
UNION ALL
SELECT RPT_ID, RPT_Name, RPT_Description, CASE WHEN RPT_TemplateID <> 0 THEN 0 ELSE 1 END, RPT_Recurrence, RPT_EveryX, RPT_IssureDateInX,
       RPT_LastSubmitTime, RPT_NextSubmitTime, RPT_Stop, RPT_CreatedDate, RPT_IssureUser, RPT_IsUseCalendarDay, RPT_LatestModifyTime
FROM tb_ReportScheduleTask
GO
CREATE VIEW v_ReportSchedule AS
SELECT RPT_ID AS ReportID, RPT_Name AS ReportName, RPT_Description AS Description, RPT_Frequency AS Frequency, RPT_FrequencyEveryX AS FrequencyEveryX,
       RPT_FrequencyOption AS FrequencyOption, RPT_LastSubmittedDate AS LatestGeneratedTime, RPT_NextSubmitDate AS NextSubmitTime, RPT_Version,
       RPT_Stop AS RPT_Status, RPT_CreatedDate
FROM v_ReportSubscriptions WHERE RPT_Frequency <> 0
GO
CREATE VIEW v_ReportInstance AS
SELECT i.RPT_InstanceID, i.RPT_SubscriptionID AS RPT_ID, i.RPT_Name, i.RPT_DateFrom, i.RPT_DateTo, i.RPT_Format, s.RPT_Version,
       CAST(i.RPT_IsSchedule AS int) AS ReportType, i.RPT_Size, i.RPT_Status, i.RPT_SubmittedTime, i.RPT_CompletedTime,
       CAST(s.RPT_IsUseCalendarDay AS int) AS RPT_IsUseCalendarDay, i.RPT_InstanceLocation, s.RPT_Issuer, i.RPT_Format AS RPT_OutputFormat
FROM tb_ReportInstance i JOIN v_ReportSubscriptions s ON s.RPT_ID = i.RPT_SubscriptionID
GO
CREATE VIEW v_ReportOnetime AS
SELECT s.RPT_ID, s.RPT_Name, s.RPT_Description, i.RPT_DateFrom, i.RPT_DateTo, s.RPT_NextSubmitDate AS RPT_NextSubmitTime, i.RPT_CompletedTime,
       s.RPT_Version, i.RPT_Format, i.RPT_Size, i.RPT_Status, i.RPT_InstanceID, s.RPT_CreatedDate, i.RPT_InstanceLocation, s.RPT_LatestUpdateTime
FROM v_ReportSubscriptions s JOIN tb_ReportInstance i ON i.RPT_SubscriptionID = s.RPT_ID
WHERE s.RPT_Frequency = 0
GO
CREATE PROCEDURE sp_RPT_InsertSubscription @subid char(36), @name nvarchar(256), @desc nvarchar(256), @version int, @create datetime,
    @submit datetime, @entity image, @format int, @freq int, @freqX int, @freqopt int, @useclanderday int, @isatt smallint,
    @recipients image, @issuer nvarchar(256), @params image, @subject nvarchar(256), @body nvarchar(2048) AS
INSERT INTO tb_ReportSubscriptionTask (RPT_SubscriptionID, RPT_Name, RPT_Version, RPT_CreatedDate, RPT_NextSubmitDate, RPT_EntityInfos, RPT_Format,
    RPT_Frequency, RPT_FrequencyEveryX, RPT_FrequencyOption, RPT_IsUseCalendarDay, RPT_EnableAttachment, RPT_Recipients, RPT_Issuer,
    RPT_ExtensibleParameter, RPT_Creator, RPT_Description, RPT_LatestUpdateStamp, RPT_NotificationSubject, RPT_NotificationBody)
VALUES (@subid, @name, @version, @create, @submit, @entity, @format, @freq, @freqX, @freqopt, @useclanderday, @isatt, @recipients, @issuer,
    @params, @issuer, @desc, @create, @subject, @body)
GO
CREATE PROCEDURE sp_RPT_UpdateSubscription @subid char(36), @name nvarchar(256), @desc nvarchar(256), @submit datetime, @entity image, @format int,
    @freq int, @freqX int, @freqopt int, @iscalday int, @isatt smallint, @recipients image, @param image, @issuer nvarchar(256),
    @subject nvarchar(256), @body nvarchar(2048) AS
UPDATE tb_ReportSubscriptionTask SET RPT_Name = @name, RPT_Description = @desc, RPT_NextSubmitDate = @submit, RPT_EntityInfos = @entity,
    RPT_Format = @format, RPT_Frequency = @freq, RPT_FrequencyEveryX = @freqX, RPT_FrequencyOption = @freqopt, RPT_IsUseCalendarDay = @iscalday,
    RPT_EnableAttachment = @isatt, RPT_Recipients = @recipients, RPT_ExtensibleParameter = @param, RPT_Issuer = @issuer,
    RPT_NotificationSubject = @subject, RPT_NotificationBody = @body, RPT_LatestUpdateStamp = GETDATE()
WHERE RPT_SubscriptionID = @subid
GO
-- The subscription's instances (id, subscription name), for the caller to delete; then the subscription goes.
CREATE PROCEDURE sp_RPT_DeleteSubscription @id char(36), @version int AS
SELECT i.RPT_InstanceID, s.RPT_Name FROM tb_ReportInstance i JOIN v_ReportSubscriptions s ON s.RPT_ID = i.RPT_SubscriptionID WHERE s.RPT_ID = @id
IF @version = 2
BEGIN
    DELETE FROM tb_ReportSubscriptionToTemplates WHERE RPT_SubscriptionID = @id
    DELETE FROM tb_ReportSubscriptionTask WHERE RPT_SubscriptionID = @id
END
ELSE
    DELETE FROM tb_ReportScheduleTask WHERE RPT_ID = @id
GO
CREATE PROCEDURE sp_RPT_SwitchSubStatus @version int, @id char(36), @status smallint AS
IF @version = 2
    UPDATE tb_ReportSubscriptionTask SET RPT_Stop = @status WHERE RPT_SubscriptionID = @id
ELSE
    UPDATE tb_ReportScheduleTask SET RPT_Stop = @status WHERE RPT_ID = @id
GO
-- The accounts that may receive reports: @type 1 users, 2 groups (roles).
CREATE PROCEDURE sp_RPT_RecipientList @type int AS
SELECT ID FROM tb_Account WHERE Type = @type ORDER BY ID
GO
CREATE PROCEDURE sp_InsertReportInstance @instid char(36), @subid char(36), @name nvarchar(256), @isSchedule smallint, @format int,
    @from datetime, @to datetime, @submitedtiime datetime, @status int AS
INSERT INTO tb_ReportInstance (RPT_InstanceID, RPT_SubscriptionID, RPT_Name, RPT_IsSchedule, RPT_Format, RPT_DateFrom, RPT_DateTo, RPT_SubmittedTime, RPT_Status)
VALUES (@instid, @subid, @name, @isSchedule, @format, @from, @to, @submitedtiime, @status)
UPDATE tb_ReportSubscriptionTask SET RPT_LastSubmittedDate = @submitedtiime WHERE RPT_SubscriptionID = @subid
GO
-- The instance's name and format, then the instance goes.
CREATE PROCEDURE sp_RPT_DeletetInstance @instID varchar(36), @version int AS
SELECT RPT_Name, RPT_Format FROM tb_ReportInstance WHERE RPT_InstanceID = @instID
DELETE FROM tb_ReportInstance WHERE RPT_InstanceID = @instID
GO
-- Columns in the order of 024 QueryInstanceInfo.
CREATE PROCEDURE sp_RPT_QueryInstanceInfo @instID char(36) AS
SELECT i.RPT_InstanceID, i.RPT_Status, i.RPT_SubscriptionID, i.RPT_Name, i.RPT_Format, s.RPT_EntityInfos, i.RPT_DateFrom, i.RPT_DateTo,
       s.RPT_Issuer, s.RPT_EnableAttachment, s.RPT_Recipients, s.RPT_ExtensibleParameter, i.RPT_IsSchedule, s.RPT_IsUseCalendarDay,
       s.RPT_NotificationSubject, s.RPT_NotificationBody, i.RPT_SubmittedTime
FROM tb_ReportInstance i JOIN tb_ReportSubscriptionTask s ON s.RPT_SubscriptionID = i.RPT_SubscriptionID
WHERE i.RPT_InstanceID = @instID
GO
CREATE PROCEDURE sp_RPT_QueryTemplateInfos @instID varchar(36) AS
SELECT t.RPT_TemplateID, t.RPT_TemplateName
FROM tb_ReportInstance i JOIN tb_ReportSubscriptionToTemplates m ON m.RPT_SubscriptionID = i.RPT_SubscriptionID
JOIN tb_ReportCustomTemplate t ON t.RPT_TemplateID = m.RPT_TemplateID
WHERE i.RPT_InstanceID = @instID ORDER BY t.RPT_TemplateName
GO
CREATE PROCEDURE sp_ACL_DeleteResource @instId varchar(36) AS
DELETE FROM tb_ResourceACL WHERE ResourceGuid = @instId
GO
-- The report instances of the account's subscriptions (columns of 024 InstanceView).
CREATE PROCEDURE sp_ACL_GetMyReportInstanceList @UserGuid char(36) AS
SELECT RPT_InstanceID, RPT_ID, RPT_Name, RPT_DateFrom, RPT_DateTo, RPT_Format, RPT_Version, ReportType, RPT_Size, RPT_Status,
       RPT_SubmittedTime, RPT_CompletedTime, RPT_IsUseCalendarDay, RPT_InstanceLocation
FROM v_ReportInstance WHERE RPT_Issuer IN (SELECT ID FROM tb_Account WHERE Guid = @UserGuid)
ORDER BY RPT_SubmittedTime DESC
GO
CREATE PROCEDURE sp_RPT_InsertCustomTemplate @tmpId varchar(36), @name nvarchar(256), @description nvarchar(256), @location nvarchar(256), @creator nvarchar(256) AS
INSERT INTO tb_ReportCustomTemplate (RPT_TemplateID, RPT_TemplateName, RPT_TemplateDescription, RPT_TemplateLocation, RPT_Creator, RPT_ModifiedUser, RPT_LastUpdatedDate)
VALUES (@tmpId, @name, @description, @location, @creator, @creator, GETDATE())
GO
CREATE PROCEDURE sp_RPT_UpdatetCustomTemplate @tmpId varchar(36), @name nvarchar(256), @description nvarchar(256), @modifier varchar(36) AS
UPDATE tb_ReportCustomTemplate SET RPT_TemplateName = @name, RPT_TemplateDescription = @description, RPT_ModifiedUser = @modifier, RPT_LastUpdatedDate = GETDATE()
WHERE RPT_TemplateID = @tmpId
GO
CREATE PROCEDURE sp_RPT_DeleteMappingBySub @subid char(36) AS
DELETE FROM tb_ReportSubscriptionToTemplates WHERE RPT_SubscriptionID = @subid
GO
CREATE PROCEDURE sp_RPT_InsertSubTmpMapping @subid char(36), @tmpid char(36) AS
INSERT INTO tb_ReportSubscriptionToTemplates (RPT_SubscriptionID, RPT_TemplateID) VALUES (@subid, @tmpid)
GO
CREATE PROCEDURE sp_RPT_InsertScheduleTask @strRPT_ID char(36), @iRPT_TmpID int, @imgRPT_TmpNameList image, @tmRPT_CreatedDate datetime,
    @iRPT_Freq int, @iRPT_FreqEveryX int, @iRPT_FreqOption int, @tmRPT_NextSubmittedTime datetime, @strRPT_Issuer nvarchar(256), @iRPT_Format int,
    @imgRPT_EntityInfo image, @iRPT_IsCalender int, @iRPT_IP_SettingType int, @strRPT_IP_FIELD_1 varchar(64), @strRPT_IP_FIELD_2 varchar(64),
    @iRPTIsAttach smallint, @strRPT_Name nvarchar(256), @strRPT_Desc nvarchar(256), @imgRPT_TemplateXml image, @imgMailList image AS
INSERT INTO tb_ReportScheduleTask (RPT_ID, RPT_TemplateID, RPT_CreatedDate, RPT_Recurrence, RPT_EveryX, RPT_IssureDateInX, RPT_NextSubmitTime,
    RPT_IssureUser, RPT_Format, RPT_ParameterTemplate, RPT_NodeInfo, RPT_IsUseCalendarDay, RPT_IP_SettingType, RPT_IP_FIELD_1, RPT_IP_FIELD_2,
    RPT_IsAttach, RPT_Name, RPT_Description, RPT_TemplateNameList, RPT_MailList, RPT_LatestModifyTime)
VALUES (@strRPT_ID, @iRPT_TmpID, @tmRPT_CreatedDate, @iRPT_Freq, @iRPT_FreqEveryX, @iRPT_FreqOption, @tmRPT_NextSubmittedTime, @strRPT_Issuer,
    @iRPT_Format, @imgRPT_TemplateXml, @imgRPT_EntityInfo, @iRPT_IsCalender, @iRPT_IP_SettingType, @strRPT_IP_FIELD_1, @strRPT_IP_FIELD_2,
    @iRPTIsAttach, @strRPT_Name, @strRPT_Desc, @imgRPT_TmpNameList, @imgMailList, @tmRPT_CreatedDate)
GO
CREATE PROCEDURE sp_RPT_InsertOnetimeTask @strRPT_ID char(36), @iRPT_TmpID int, @imgRPT_TmpNameList image, @tmRPT_CreatedDate datetime,
    @tmRPT_StartDate datetime, @tmRPT_EndDate datetime, @tmRPT_NextSubmittedTime datetime, @strRPT_Issuer nvarchar(256), @iRPT_Format int,
    @imgRPT_EntityInfo image, @iRPT_IsCalender int, @iRPT_IP_SettingType int, @strRPT_IP_FIELD_1 varchar(64), @strRPT_IP_FIELD_2 varchar(64),
    @iRPTIsAttach smallint, @strRPT_Name nvarchar(256), @strRPT_Desc nvarchar(256), @imgRPT_TemplateXml image, @imgMailList image AS
INSERT INTO tb_ReportScheduleTask (RPT_ID, RPT_TemplateID, RPT_CreatedDate, RPT_Recurrence, RPT_EveryX, RPT_IssureDateInX, RPT_StartDate, RPT_EndDate,
    RPT_NextSubmitTime, RPT_IssureUser, RPT_Format, RPT_ParameterTemplate, RPT_NodeInfo, RPT_IsUseCalendarDay, RPT_IP_SettingType, RPT_IP_FIELD_1,
    RPT_IP_FIELD_2, RPT_IsAttach, RPT_Name, RPT_Description, RPT_TemplateNameList, RPT_MailList, RPT_LatestModifyTime)
VALUES (@strRPT_ID, @iRPT_TmpID, @tmRPT_CreatedDate, 0, 0, 0, @tmRPT_StartDate, @tmRPT_EndDate, @tmRPT_NextSubmittedTime, @strRPT_Issuer,
    @iRPT_Format, @imgRPT_TemplateXml, @imgRPT_EntityInfo, @iRPT_IsCalender, @iRPT_IP_SettingType, @strRPT_IP_FIELD_1, @strRPT_IP_FIELD_2,
    @iRPTIsAttach, @strRPT_Name, @strRPT_Desc, @imgRPT_TmpNameList, @imgMailList, @tmRPT_CreatedDate)
GO
CREATE PROCEDURE sp_RPT_UpdateScheduleTask @strRPT_ID char(36), @iRPT_TmpID int, @imgRPT_TmpNameList image, @tmRPT_LatestModifyTime datetime,
    @iRPT_Freq int, @iRPT_FreqEveryX int, @iRPT_FreqOption int, @tmRPT_NextSubmittedTime datetime, @strRPT_Issuer nvarchar(256), @iRPT_Format int,
    @imgRPT_EntityInfo image, @iRPT_IsCalender int, @iRPT_IP_SettingType int, @strRPT_IP_FIELD_1 varchar(64), @strRPT_IP_FIELD_2 varchar(64),
    @iRPTIsAttach smallint, @strRPT_Name nvarchar(256), @strRPT_Desc nvarchar(256), @imgRPT_TemplateXml image, @imgMailList image AS
UPDATE tb_ReportScheduleTask SET RPT_TemplateID = @iRPT_TmpID, RPT_TemplateNameList = @imgRPT_TmpNameList, RPT_LatestModifyTime = @tmRPT_LatestModifyTime,
    RPT_Recurrence = @iRPT_Freq, RPT_EveryX = @iRPT_FreqEveryX, RPT_IssureDateInX = @iRPT_FreqOption, RPT_NextSubmitTime = @tmRPT_NextSubmittedTime,
    RPT_IssureUser = @strRPT_Issuer, RPT_Format = @iRPT_Format, RPT_NodeInfo = @imgRPT_EntityInfo, RPT_IsUseCalendarDay = @iRPT_IsCalender,
    RPT_IP_SettingType = @iRPT_IP_SettingType, RPT_IP_FIELD_1 = @strRPT_IP_FIELD_1, RPT_IP_FIELD_2 = @strRPT_IP_FIELD_2, RPT_IsAttach = @iRPTIsAttach,
    RPT_Name = @strRPT_Name, RPT_Description = @strRPT_Desc, RPT_ParameterTemplate = @imgRPT_TemplateXml, RPT_MailList = @imgMailList
WHERE RPT_ID = @strRPT_ID
GO
-- Columns in the order of 024 ScheduleProfileTable; the fifth is the template list of a CM 3.0 task, the template id of a CM 2.5 task.
CREATE PROCEDURE sp_RPT_QueryScheduleProfile @strReportID nvarchar(256), @iVersion int AS
IF @iVersion = 1
    SELECT RPT_ID, RPT_Name, RPT_Description, 1, RPT_TemplateNameList, RPT_CreatedDate, RPT_NextSubmitTime, RPT_NodeInfo, RPT_Format, RPT_Recurrence,
           RPT_EveryX, RPT_IssureDateInX, CAST(RPT_IsAttach AS int), RPT_IsUseCalendarDay, RPT_MailList, RPT_IssureUser, RPT_IP_SettingType,
           ISNULL(RPT_IP_FIELD_1, ''), ISNULL(RPT_IP_FIELD_2, ''), RPT_ParameterTemplate
    FROM tb_ReportScheduleTask WHERE RPT_ID = @strReportID AND RPT_Recurrence <> 0
ELSE
    SELECT RPT_ID, RPT_Name, RPT_Description, 0, RPT_TemplateID, RPT_CreatedDate, RPT_NextSubmitTime, RPT_NodeInfo, RPT_Format, RPT_Recurrence,
           RPT_EveryX, RPT_IssureDateInX, CAST(RPT_IsAttach AS int), RPT_IsUseCalendarDay, RPT_MailList, RPT_IssureUser, RPT_IP_SettingType,
           ISNULL(RPT_IP_FIELD_1, ''), ISNULL(RPT_IP_FIELD_2, ''), RPT_ParameterTemplate
    FROM tb_ReportScheduleTask WHERE RPT_ID = @strReportID AND RPT_Recurrence <> 0
GO
-- Columns in the order of 024 OnetimeProfileTable; the fifth as for sp_RPT_QueryScheduleProfile.
CREATE PROCEDURE sp_RPT_QueryOnetimeProfile @strReportID nvarchar(256), @iVersion int AS
IF @iVersion = 1
    SELECT RPT_ID, RPT_Name, RPT_Description, 1, RPT_TemplateNameList, RPT_CreatedDate, RPT_NextSubmitTime, RPT_NodeInfo, RPT_Format,
           RPT_StartDate, RPT_EndDate, CAST(RPT_IsAttach AS int), RPT_MailList, RPT_IssureUser, RPT_IP_SettingType, ISNULL(RPT_IP_FIELD_1, ''),
           ISNULL(RPT_IP_FIELD_2, ''), RPT_ParameterTemplate
    FROM tb_ReportScheduleTask WHERE RPT_ID = @strReportID AND RPT_Recurrence = 0
ELSE
    SELECT RPT_ID, RPT_Name, RPT_Description, 0, RPT_TemplateID, RPT_CreatedDate, RPT_NextSubmitTime, RPT_NodeInfo, RPT_Format,
           RPT_StartDate, RPT_EndDate, CAST(RPT_IsAttach AS int), RPT_MailList, RPT_IssureUser, RPT_IP_SettingType, ISNULL(RPT_IP_FIELD_1, ''),
           ISNULL(RPT_IP_FIELD_2, ''), RPT_ParameterTemplate
    FROM tb_ReportScheduleTask WHERE RPT_ID = @strReportID AND RPT_Recurrence = 0
GO
