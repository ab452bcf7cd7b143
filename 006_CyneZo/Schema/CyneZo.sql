-- The product's tables that CyneZo reads and writes, with the columns the code uses (SQL Server types).
-- Field definitions of a project (FieldCollection, DtsFieldDef.LoadFromDatarow)
CREATE TABLE [tblDtsFields] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tTableName] NVARCHAR(255) NULL,
    [nTableDSType] INT NULL,
    [tName] NVARCHAR(255) NULL,
    [nDataViewID] INT NULL,
    [nDataType] INT NULL,
    [nDataSize] INT NULL,
    [tCaption] NVARCHAR(255) NULL,
    [fChoiceOrder] BIT NULL,
    [fRequired] BIT NULL,
    [tFieldValuesTable] NVARCHAR(255) NULL,
    [nValueTableDSType] INT NULL,
    [fEnabled] BIT NULL,
    [fKeepHistory] BIT NULL,
    [fCanQueryBy] BIT NULL,
    [fEditable] BIT NULL,
    [fVisible] BIT NULL,
    [nRelatedField] INT NULL,
    [tLabelCaption] NVARCHAR(255) NULL,
    [tAliasSourceTable] NVARCHAR(255) NULL,
    [tBoundControlName] NVARCHAR(255) NULL,
    [nDestinationTabID] INT NULL,
    [tWhere] NVARCHAR(MAX) NULL,
    [fIncludeInDefaultReports] BIT NULL,
    [nRelationshipType] INT NULL,
    [nContainerType] INT NULL,
    [nControlType] INT NULL,
    [tValueTableIDFld] NVARCHAR(255) NULL,
    [tValueTableNameFld] NVARCHAR(255) NULL,
    [tOrigCaption] NVARCHAR(255) NULL
);
-- Definitions of the choice (lookup) tables (ChoiceTable)
CREATE TABLE [tblDtsFieldValueTables] (
    [tSourceTableName] NVARCHAR(255) NOT NULL,
    [nDSType] INT NOT NULL,
    [nID] INT NULL,
    [tName] NVARCHAR(255) NULL,
    [tCaption] NVARCHAR(255) NULL,
    [fChoiceOrder] BIT NULL,
    [fEditable] BIT NULL,
    [fFilterContext] BIT NULL,
    [nFilterProject] INT NULL
);
