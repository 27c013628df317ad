-- Schema of the central database (Microsoft SQL Server, T-SQL).
-- Plain CREATE TABLE statements separated by ';' (no GO), so the file can be run
-- as one batch on SQL Server and is also read by stubs/sqlserver.py.

CREATE TABLE tblErrorInfo (
    id INT IDENTITY(1,1) PRIMARY KEY,
    ClassifierType NVARCHAR(MAX) NULL,
    AgentServer NVARCHAR(MAX) NULL,
    FilePath NVARCHAR(MAX) NULL,
    ErrorMessage NVARCHAR(MAX) NULL,
    errorTime DATETIME NULL,
    Criticality NVARCHAR(MAX) NULL,
    FileServer NVARCHAR(MAX) NULL,
    ProfileId INT NULL
);

CREATE TABLE tblExchErrorInfo (
    ClassifierType NVARCHAR(MAX) NULL,
    AgentServer NVARCHAR(MAX) NULL,
    MailPath NVARCHAR(MAX) NULL,
    ErrorMessage NVARCHAR(MAX) NULL,
    errorTime DATETIME NULL,
    Criticality NVARCHAR(MAX) NULL,
    ExchangeServer NVARCHAR(MAX) NULL,
    ProfileId INT NULL,
    ItemGUID NVARCHAR(MAX) NULL,
    Subject NVARCHAR(MAX) NULL,
    MailboxName NVARCHAR(MAX) NULL,
    ReservedDateTime NVARCHAR(MAX) NULL
);

CREATE TABLE RiskAnalysis (
    FilePath NVARCHAR(MAX) NULL,
    ClassificationType NVARCHAR(MAX) NULL,
    RiskLevel BIGINT NULL,
    MonetaryValue BIGINT NULL,
    Count BIGINT NULL,
    Compliance NVARCHAR(MAX) NULL
);

CREATE TABLE tblSPErrorInfo (
    id INT IDENTITY(1,1) PRIMARY KEY,
    AbsolutePath NVARCHAR(MAX) NULL,
    CentralAdminURL NVARCHAR(MAX) NULL
);

CREATE TABLE tblODErrorInfo (
    id INT IDENTITY(1,1) PRIMARY KEY,
    AbsolutePath NVARCHAR(MAX) NULL,
    CentralAdminURL NVARCHAR(MAX) NULL
);

CREATE TABLE tblDropboxErrorInfo (
    id INT IDENTITY(1,1) PRIMARY KEY,
    FilePath NVARCHAR(MAX) NULL,
    ServerName NVARCHAR(MAX) NULL
);
