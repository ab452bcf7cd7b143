-- The records of the Settings project: its configuration items (settings, connectors, internal tasks, import
-- rules), told apart by ItemType and ItemID. Run after 006_CyneZo/Schema/CyneZo.sql on the project's database.
CREATE TABLE [ConfigurationItems] (
    [nID] INT NOT NULL PRIMARY KEY,
    [ItemType] INT NOT NULL,
    [ItemID] INT NOT NULL,
    [Name] NVARCHAR(255) NULL,
    [ItemValue] NVARCHAR(MAX) NULL,
    [Interval] INT NULL,
    [LastRun] DATETIME NULL,
    [UseLocalConnector] INT NULL,
    [EntityType] INT NULL,
    [SourceSystem] INT NULL,
    [Enabled] BIT NULL
);
INSERT INTO [tblDtsFields] ([nID], [tTableName], [nTableDSType], [tName], [tCaption], [nDataType], [nRelationshipType]) VALUES
    (1, 'ConfigurationItems', 32, 'ItemType', 'Item Type', 102, -1),
    (2, 'ConfigurationItems', 32, 'ItemID', 'Item ID', 102, -1),
    (3, 'ConfigurationItems', 32, 'Name', 'Name', 10, -1),
    (4, 'ConfigurationItems', 32, 'ItemValue', 'Value', 12, -1),
    (5, 'ConfigurationItems', 32, 'Interval', 'Interval', 102, -1),
    (6, 'ConfigurationItems', 32, 'LastRun', 'Last Run', 109, -1),
    (7, 'ConfigurationItems', 32, 'UseLocalConnector', 'Use Local Connector', 102, -1),
    (8, 'ConfigurationItems', 32, 'EntityType', 'Entity Type', 102, -1),
    (9, 'ConfigurationItems', 32, 'SourceSystem', 'Source System', 102, -1),
    (10, 'ConfigurationItems', 32, 'Enabled', 'Enabled', 1, -1);
