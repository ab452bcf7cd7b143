-- The records of the Inventory project: its assets. Run after 006_CyneZo/Schema/CyneZo.sql on the project's database.
CREATE TABLE [Assets] (
    [nID] INT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(255) NULL,
    [ExternalID] NVARCHAR(255) NULL,
    [SerialNumber] NVARCHAR(255) NULL,
    [Manufacturer] NVARCHAR(255) NULL,
    [Model] NVARCHAR(255) NULL,
    [OperatingSystem] NVARCHAR(255) NULL
);
INSERT INTO [tblDtsFields] ([nID], [tTableName], [nTableDSType], [tName], [tCaption], [nDataType], [nRelationshipType]) VALUES
    (1, 'Assets', 32, 'Name', 'Name', 10, -1),
    (2, 'Assets', 32, 'ExternalID', 'External ID', 10, -1),
    (3, 'Assets', 32, 'SerialNumber', 'Serial Number', 10, -1),
    (4, 'Assets', 32, 'Manufacturer', 'Manufacturer', 10, -1),
    (5, 'Assets', 32, 'Model', 'Model', 10, -1),
    (6, 'Assets', 32, 'OperatingSystem', 'Operating System', 10, -1);
