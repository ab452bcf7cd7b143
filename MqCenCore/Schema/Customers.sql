-- The records of the Customers project: the customers of the bank's card holders (CustomerManager), found by
-- the bank's customer id (ExternalID). Run after 006_CyneZo/Schema/CyneZo.sql on the project's database.
CREATE TABLE [Customers] (
    [nID] INT NOT NULL PRIMARY KEY,
    [ExternalID] NVARCHAR(255) NULL,
    [SourceType] INT NULL,
    [FirstName] NVARCHAR(255) NULL,
    [LastName] NVARCHAR(255) NULL,
    [SecondLastName] NVARCHAR(255) NULL,
    [Birthdate] NVARCHAR(50) NULL,
    [AddressStreet] NVARCHAR(255) NULL,
    [AddressNumber] NVARCHAR(50) NULL,
    [City] NVARCHAR(255) NULL,
    [StateOrProvince] NVARCHAR(255) NULL,
    [PostalCode] NVARCHAR(20) NULL
);
INSERT INTO [tblDtsFields] ([nID], [tTableName], [nTableDSType], [tName], [tCaption], [nDataType], [nRelationshipType]) VALUES
    (1, 'Customers', 32, 'ExternalID', 'External ID', 10, -1),
    (2, 'Customers', 32, 'SourceType', 'Source Type', 102, -1),
    (3, 'Customers', 32, 'FirstName', 'First Name', 10, -1),
    (4, 'Customers', 32, 'LastName', 'Last Name', 10, -1),
    (5, 'Customers', 32, 'SecondLastName', 'Second Last Name', 10, -1),
    (6, 'Customers', 32, 'Birthdate', 'Birthdate', 10, -1),
    (7, 'Customers', 32, 'AddressStreet', 'Street', 10, -1),
    (8, 'Customers', 32, 'AddressNumber', 'Number', 10, -1),
    (9, 'Customers', 32, 'City', 'City', 10, -1),
    (10, 'Customers', 32, 'StateOrProvince', 'State', 10, -1),
    (11, 'Customers', 32, 'PostalCode', 'Postal Code', 10, -1);
