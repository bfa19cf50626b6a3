-- Sensitive files that the endpoints' data discovery found (028 J12): which file, on which machine (the endpoint's
-- tree node), matching which template (rule), first found when.
CREATE TABLE tb_SensitiveFileLog (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EntityGuid char(36) NOT NULL,
    MachineName nvarchar(256) NOT NULL,
    FilePath nvarchar(1024) NOT NULL,
    FileName nvarchar(256) NOT NULL,
    Template nvarchar(256) NOT NULL,
    DetectedTime datetime NOT NULL
)
GO
-- Suspicious objects (IP, URL, domain, file) that the analyzers reported, with what an endpoint last met them.
CREATE TABLE tb_SuspiciousObject (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Type varchar(16) NOT NULL,
    Value nvarchar(512) NOT NULL,
    Source nvarchar(128) NOT NULL,
    RiskLevel int NOT NULL,
    EntityGuid char(36) NULL,
    LastDetected datetime NOT NULL
)
GO
-- The sensitive files of the window found on the endpoints in the scope.
CREATE FUNCTION fn_SensitiveFiles (@StartTime datetime, @EndTime datetime, @UserGuid char(36), @ReferenceKey varchar(256), @UserSelection int) RETURNS TABLE AS RETURN (
    SELECT * FROM tb_SensitiveFileLog
    WHERE DetectedTime >= CAST(@StartTime AS datetime) AND DetectedTime <= CAST(@EndTime AS datetime)
      AND EntityGuid IN (SELECT Guid FROM fn_Widget_Scope(@UserGuid, @ReferenceKey, @UserSelection))
)
GO
