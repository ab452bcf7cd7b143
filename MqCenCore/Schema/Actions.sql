-- The actions queue of a project (MqRulesNET.MqActionsQueue), in the project's database: mails to send when due.
-- dExecuted is when the mail was sent.
CREATE TABLE [tblActions] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tFrom] NVARCHAR(255) NOT NULL,
    [tTo] NVARCHAR(MAX) NOT NULL,
    [tSubject] NVARCHAR(255) NULL,
    [tBody] NVARCHAR(MAX) NULL,
    [dDue] DATETIME NOT NULL,
    [dExecuted] DATETIME NULL
);
