-- The product's system database (the session file), with the columns the code reads (SQL Server types).
CREATE TABLE [tblProjects] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tName] NVARCHAR(255) NOT NULL,
    [nTemplateID] INT NOT NULL
);
-- The features a project supports (VNProject.ProjectFeature)
CREATE TABLE [tblProjectFeatures] (
    [nProjectID] INT NOT NULL,
    [nFeatureID] INT NOT NULL
);
-- The data stores of each project, nProjectID 0 for those of the whole system. tSecurityAccess is user:password.
CREATE TABLE [tblDataStores] (
    [nProjectID] INT NOT NULL,
    [nDSType] INT NOT NULL,
    [tName] NVARCHAR(255) NOT NULL,
    [tLocation] NVARCHAR(255) NOT NULL,
    [nProviderType] INT NULL,
    [tSecurityAccess] NVARCHAR(255) NULL,
    [tAltConnString] NVARCHAR(MAX) NULL,
    [nAltConnStringOperation] INT NULL
);
-- The money transactions of the records of every project (MoneyTransactionMonitor): each books a change of a record's Cost.
CREATE TABLE [tblMoneyTransactions] (
    [nID] INT NOT NULL PRIMARY KEY,
    [nProjectID] INT NOT NULL,
    [nRecordID] INT NOT NULL,
    [cAmount] MONEY NOT NULL,
    [dDate] DATETIME NOT NULL
);
-- The properties of each project (ConfigurationItemManager.Property)
CREATE TABLE [tblProjectProperties] (
    [nProjectID] INT NOT NULL,
    [nPropertyID] INT NOT NULL,
    [tValue] NVARCHAR(255) NULL
);
