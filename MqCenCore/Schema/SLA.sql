-- The SLAs of a project (MqRulesNET.MqSLACol), in the project's database, run after Actions.sql. A record meets an
-- SLA until nTargetMinutes after the date in its field nDateFieldID. Only the active SLAs (bActive) are evaluated.
CREATE TABLE [tblSLAs] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tName] NVARCHAR(255) NOT NULL,
    [nDateFieldID] INT NOT NULL,
    [nTargetMinutes] INT NOT NULL,
    [bActive] BIT NOT NULL
);
-- The escalation levels of an SLA: nMinutes past the target, a level escalates the record by queuing its mail (tblActions)
CREATE TABLE [tblSLALevels] (
    [nID] INT NOT NULL PRIMARY KEY,
    [nSLAID] INT NOT NULL,
    [nMinutes] INT NOT NULL,
    [tFrom] NVARCHAR(255) NOT NULL,
    [tTo] NVARCHAR(MAX) NOT NULL,
    [tSubject] NVARCHAR(255) NULL,
    [tBody] NVARCHAR(MAX) NULL
);
-- The records each level has escalated, each once
CREATE TABLE [tblSLAEscalations] (
    [nLevelID] INT NOT NULL,
    [nRecordID] INT NOT NULL,
    [dEscalated] DATETIME NOT NULL
);
