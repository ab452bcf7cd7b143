-- The web views of a project (WebView), in the project's database: the attributes of each view (nAttributeID 1: the
-- XML template, [Column] standing for a column's value, 2: the SQL of its data, %1 standing for the record's ID).
CREATE TABLE [tblWebViewAttributes] (
    [nViewID] INT NOT NULL,
    [nAttributeID] INT NOT NULL,
    [tValue] NVARCHAR(MAX) NULL
);
