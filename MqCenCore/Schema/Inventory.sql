-- The records of the Inventory project: its assets. Run after 006_CyneZo/Schema/CyneZo.sql on the project's database.
-- An asset's type (Asset_Type) is a row of AssetTypes, which holds the cost of an asset of the type. LastDiscovery is
-- when an inventory import last found the asset, LastAudit when it was last audited,
-- User_Confirmation when its user last confirmed it, Location the place it is at. A software asset may be an
-- instance of an installation of the Licensing project (Installation), numbered among its instances (InstallationSequence).
CREATE TABLE [Assets] (
    [nID] INT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(255) NULL,
    [ExternalID] NVARCHAR(255) NULL,
    [SerialNumber] NVARCHAR(255) NULL,
    [Manufacturer] NVARCHAR(255) NULL,
    [Model] NVARCHAR(255) NULL,
    [OperatingSystem] NVARCHAR(255) NULL,
    [Asset_Type] INT NULL,
    [Cost] MONEY NULL,
    [LastDiscovery] DATETIME NULL,
    [LastAudit] DATETIME NULL,
    [Installation] INT NULL,
    [InstallationSequence] INT NULL,
    [Location] INT NULL,
    [User_Confirmation] DATETIME NULL,
    [Organisational_Unit] NVARCHAR(255) NULL
);
CREATE TABLE [AssetTypes] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tName] NVARCHAR(255) NOT NULL,
    [Cost] MONEY NULL
);
INSERT INTO [tblDtsFields] ([nID], [tTableName], [nTableDSType], [tName], [tCaption], [nDataType], [nRelationshipType]) VALUES
    (1, 'Assets', 32, 'Name', 'Name', 10, -1),
    (2, 'Assets', 32, 'ExternalID', 'External ID', 10, -1),
    (3, 'Assets', 32, 'SerialNumber', 'Serial Number', 10, -1),
    (6, 'Assets', 32, 'OperatingSystem', 'Operating System', 10, -1),
    (8, 'Assets', 32, 'Cost', 'Cost', 5, -1),
    (9, 'Assets', 32, 'LastDiscovery', 'Last Discovery', 109, -1),
    (10, 'Assets', 32, 'LastAudit', 'Last Audit', 109, -1),
    (11, 'Assets', 32, 'Installation', 'Installation', 102, -1),
    (12, 'Assets', 32, 'InstallationSequence', 'Installation Sequence', 102, -1),
    (13, 'Assets', 32, 'Location', 'Location', 102, -1),
    (14, 'Assets', 32, 'User_Confirmation', 'User Confirmation', 109, -1);
INSERT INTO [tblDtsFields] ([nID], [tTableName], [nTableDSType], [tName], [tCaption], [nDataType], [nRelationshipType], [tFieldValuesTable], [nValueTableDSType]) VALUES
    (7, 'Assets', 32, 'Asset_Type', 'Asset Type', 103, -1, 'AssetTypes', 32),
    (4, 'Assets', 32, 'Manufacturer', 'Manufacturer', 10, -1, 'Manufacturers', 32),
    (5, 'Assets', 32, 'Model', 'Model', 10, -1, 'Models', 32),
    (15, 'Assets', 32, 'Organisational_Unit', 'Organisational Unit', 10, -1, 'OrganisationalUnits', 32);
-- The names that the text fields Manufacturer, Model (of a manufacturer) and Organisational_Unit are chosen from
CREATE TABLE [Manufacturers] ([nID] INT NOT NULL PRIMARY KEY, [tName] NVARCHAR(255) NOT NULL);
CREATE TABLE [Models] ([nID] INT NOT NULL PRIMARY KEY, [tName] NVARCHAR(255) NOT NULL, [nDependentFieldID] INT NULL);
CREATE TABLE [OrganisationalUnits] ([nID] INT NOT NULL PRIMARY KEY, [tName] NVARCHAR(255) NOT NULL);
INSERT INTO [tblDtsFieldValueTables] ([tSourceTableName], [nDSType]) VALUES ('Manufacturers', 32), ('Models', 32), ('OrganisationalUnits', 32)
