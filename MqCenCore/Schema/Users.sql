-- The records of the Users project: its user accounts (UserAccount.DtsFields, fixed IDs). Run after
-- 006_CyneZo/Schema/CyneZo.sql on the project's database.
CREATE TABLE [tblUser] (
    [nID] INT NOT NULL PRIMARY KEY,
    [UserName] NVARCHAR(255) NULL,
    [Full_Name] NVARCHAR(255) NULL,
    [First_Name] NVARCHAR(255) NULL,
    [Middle_Name] NVARCHAR(255) NULL,
    [Last_Name] NVARCHAR(255) NULL,
    [Email_1] NVARCHAR(255) NULL,
    [Location] NVARCHAR(255) NULL,
    [Supervisor] NVARCHAR(255) NULL,
    [ExternalID] NVARCHAR(255) NULL,
    [School] NVARCHAR(255) NULL,
    [Category] INT NULL,
    [Last_Imported_Date] NVARCHAR(50) NULL,
    [Last_Imported_Time] NVARCHAR(50) NULL,
    [State] INT NULL,
    [Authentication] INT NULL
);
INSERT INTO [tblDtsFields] ([nID], [tTableName], [nTableDSType], [tName], [tCaption], [nDataType], [nRelationshipType]) VALUES
    (1, 'tblUser', 32, 'UserName', 'User Name', 10, -1),
    (2, 'tblUser', 32, 'Full_Name', 'Full Name', 10, -1),
    (3, 'tblUser', 32, 'First_Name', 'First Name', 10, -1),
    (4, 'tblUser', 32, 'Middle_Name', 'Middle Name', 10, -1),
    (5, 'tblUser', 32, 'Last_Name', 'Last Name', 10, -1),
    (6, 'tblUser', 32, 'Email_1', 'Email', 10, -1),
    (7, 'tblUser', 32, 'Location', 'Location', 10, -1),
    (8, 'tblUser', 32, 'Supervisor', 'Supervisor', 10, -1),
    (9, 'tblUser', 32, 'ExternalID', 'External ID', 10, -1),
    (10, 'tblUser', 32, 'School', 'School', 10, -1),
    (11, 'tblUser', 32, 'Category', 'Category', 102, -1),
    (12, 'tblUser', 32, 'Last_Imported_Date', 'Last Imported Date', 10, -1),
    (13, 'tblUser', 32, 'Last_Imported_Time', 'Last Imported Time', 10, -1),
    (14, 'tblUser', 32, 'State', 'State', 102, -1),
    (15, 'tblUser', 32, 'Authentication', 'Authentication', 102, -1);
-- The users data store of the system (DataStoreType Users): the user groups and their members (UserGroup), and the
-- locations (VNLocation), each named by its levels from country to site ("USA \ Springfield \ Lincoln High").
CREATE TABLE [tblGroup] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tName] NVARCHAR(255) NOT NULL
);
CREATE TABLE [tblGroupMembers] (
    [nGroupID] INT NOT NULL,
    [tUserName] NVARCHAR(255) NOT NULL
);
CREATE TABLE [tblLocation] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tName] NVARCHAR(255) NOT NULL,
    [tShortName] NVARCHAR(255) NULL,
    [nLevel] INT NOT NULL
);
