-- The CALLEDOR processes and their IPC ports (010 ProcessInfoTable; 006, 012, 022, 024 read the ports).
CREATE TABLE tb_ProcessInfo (
    PI_Name varchar(64) NOT NULL PRIMARY KEY,
    PI_State int NOT NULL DEFAULT 0,
    PI_FileName nvarchar(260) NOT NULL,
    PI_ListenPort int NOT NULL,
    PI_HostName nvarchar(256) NOT NULL DEFAULT '127.0.0.1'
)
GO
-- The command processor listens on the base command port (008 BasePort.PORT_BASE_CMD_PROCESSOR).
INSERT INTO tb_ProcessInfo (PI_Name, PI_State, PI_FileName, PI_ListenPort, PI_HostName)
VALUES ('ID_CMD_PROCESSOR', 1, 'CmdProcessor.exe', 21001, '127.0.0.1')
GO
-- The CAS processor (cascading; 024 ReportUtility asks it over IPC).
INSERT INTO tb_ProcessInfo (PI_Name, PI_State, PI_FileName, PI_ListenPort, PI_HostName)
VALUES ('ID_CAS_PROCESSOR', 1, 'CasProcessor.exe', 21002, '127.0.0.1')
GO
