-- The mail integrations of a project (MqRulesNET.MqMailIntegrationManager), in the project's database: the mailboxes
-- (POP3 server host:port, user, password as Base64) whose mails become records, their subject, sender and body in the
-- fields nSubjectFieldID, nFromFieldID and nBodyFieldID. dTimeStamp (UTC): the mails received before it are processed.
-- nIntegrityMemory: the days the mail integrity check looks back (0: 5 days).
CREATE TABLE [tblMailIntegrations] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tName] NVARCHAR(255) NOT NULL,
    [tEMailAddress] NVARCHAR(255) NOT NULL,
    [tServer] NVARCHAR(255) NOT NULL,
    [tUser] NVARCHAR(255) NULL,
    [tPassword] NVARCHAR(255) NULL,
    [bEnabled] BIT NOT NULL,
    [dTimeStamp] DATETIME NULL,
    [nIntegrityMemory] INT NULL,
    [nSubjectFieldID] INT NULL,
    [nFromFieldID] INT NULL,
    [nBodyFieldID] INT NULL
);
-- The mails of an integration's mailbox seen recently, by UIDL, with the date the server received them (UTC).
-- nStatus: 0 unprocessed (to be integrated), 1 processed, 2 failed.
CREATE TABLE [tblRecentlySeenEmails] (
    [nIntegrationID] INT NOT NULL,
    [tUIDL] NVARCHAR(255) NOT NULL,
    [dReceived] DATETIME NOT NULL,
    [nStatus] INT NOT NULL
);
