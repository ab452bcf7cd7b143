-- The records of the Licensing project: its installations. Run after 006_CyneZo/Schema/CyneZo.sql on the project's database.
-- An installation with an Asset_Type (an asset type of the Inventory project) allows asset instances: the assets
-- of the Inventory project assigned to it. Installed is how many it has.
CREATE TABLE [Installations] (
    [nID] INT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(255) NULL,
    [Asset_Type] INT NULL,
    [Installed] INT NULL
);
INSERT INTO [tblDtsFields] ([nID], [tTableName], [nTableDSType], [tName], [tCaption], [nDataType], [nRelationshipType]) VALUES
    (1, 'Installations', 32, 'Name', 'Name', 10, -1),
    (2, 'Installations', 32, 'Asset_Type', 'Asset Type', 102, -1),
    (3, 'Installations', 32, 'Installed', 'Installed', 102, -1);
