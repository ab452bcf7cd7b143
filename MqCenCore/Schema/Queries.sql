-- The saved queries of a project (VNProject.Queries): the criteria (SQL WHERE) on its records, and its layouts: the
-- fields listed, in order (VNProject.Records.Get). Run after 006_CyneZo/Schema/CyneZo.sql on the project's database.
CREATE TABLE [tblQueries] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tName] NVARCHAR(255) NULL,
    [tWhere] NVARCHAR(MAX) NULL
);
CREATE TABLE [tblLayoutFields] (
    [nLayoutID] INT NOT NULL,
    [nFieldID] INT NOT NULL,
    [nOrder] INT NOT NULL
);
