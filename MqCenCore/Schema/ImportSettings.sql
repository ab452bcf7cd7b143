-- The import rules of the data import settings project (ImportManagerTool): the folder under the server's
-- Import folder that holds a rule's data files, the project (template) it imports into, the file column and
-- the field that identify a record, and the mapping of file columns to fields.
CREATE TABLE [tblImp_Rules] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tName] NVARCHAR(255) NULL,
    [tFolder] NVARCHAR(255) NOT NULL,
    [nTemplateID] INT NOT NULL,
    [tKeyColumn] NVARCHAR(255) NOT NULL,
    [nKeyFieldID] INT NOT NULL
);
CREATE TABLE [tblImp_Mapping] (
    [nRuleID] INT NOT NULL,
    [tExternalFieldName] NVARCHAR(255) NOT NULL,
    [nFieldID] INT NOT NULL
);
-- The Azure AD groups of a user import rule (nID, a configuration item) and the user group (tblGroup nID) that
-- their members join (UserImportRule).
CREATE TABLE [tblImp_MappingGroup] (
    [nID] INT NOT NULL,
    [ExternalGroupName] NVARCHAR(255) NOT NULL,
    [InternalGroupName] INT NOT NULL
);
