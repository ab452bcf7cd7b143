/*
 * Tests the CyneZo data layer against new local stores that TestData makes in a folder of their
 * own. Most tests start from ColorsStore, a Colors table of three rows, and check what its calls
 * give back: queries and statement builders, table and view changes, field lookups, choice and
 * alias tables, ADO XML and JSON export with row comparison, and databases built from script
 * folders. The fields and choice-table tests also load the CyneZo.sql schema into a definition
 * store, the data store or both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CyneZo;
using MqUtilsNET;
using Xunit;

namespace BackEnd.Tests
{
    public class CyneZoTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test gets its own folder
        /// and stores from TestData.NewFolder.
        /// </summary>
        private readonly string _server = TestData.NewFolder();

        /// <summary>
        /// A cenDat store whose Colors table holds Red as 1, Green as 2 and Blue as 3, with dAdded
        /// left null. Every row is active except Green.
        /// </summary>
        private VNDataStore ColorsStore()
        {
            VNDataStore ds = TestData.NewStore(_server, "Data", VNDataStore.DataStoreType.cenDat);
            ds.ExecuteNonQuery("CREATE TABLE [Colors] ([nID] INT NOT NULL, [tName] NVARCHAR(50) NULL, [dAdded] DATETIME NULL, [fActive] BIT NULL)");
            foreach (string name in new[] { "Red", "Green", "Blue" })
            {
                SQLStatementBuilder insert = new SQLStatementBuilder();
                insert.Start_Insert("Colors");
                // The id is the name's index plus one, so Red at index 0 gives 1 and Blue at index
                // 2 gives 3.
                insert.AddInsertField("nID", Array.IndexOf(new[] { "Red", "Green", "Blue" }, name) + 1);
                insert.AddInsertField("tName", name);
                // Only Green is false, so a condition fActive = 1 selects ids 1 and 3.
                insert.AddInsertField("fActive", name != "Green");
                insert.FinishInsert();
                ds.ExecuteNonQuery(insert);
            }
            return ds;
        }

        [Fact]
        public void DataStoreRunsQueriesOnItsDatabase()
        {
            VNDataStore ds = ColorsStore();

            Assert.Equal(3, ds.ExecuteScalar("SELECT COUNT(*) FROM [Colors]"));
            Assert.Equal("1,2,3", ds.ExecuteScalarList("SELECT nID FROM [Colors] ORDER BY nID", ",", ""));
            SQLStatementBuilder active = new SQLStatementBuilder();
            active.Select("nID", "Colors");
            active.AddEqualCondition("fActive", 1);
            Assert.Equal(new[] { 1, 3 }, ds.Execute_GetIDs(active));
            Assert.Equal("Green", ds.GetRow(new SQLStatement(SQLStatement.StatementType.Select) { Select = "tName", From = "[Colors]", Where = "nID = 2" }).Get("tName"));
            Assert.Null(ds.GetRow(new SQLStatement(SQLStatement.StatementType.Select) { Select = "tName", From = "[Colors]", Where = "nID = 9" }));
            // On a table that doesn't exist, these calls don't throw. ExecuteQuery gives a DataSet
            // with no tables, and ExecuteScalarList and Execute_GetIDs give null.
            Assert.Equal(0, ds.ExecuteQuery("SELECT * FROM [NoSuchTable]").Tables.Count);
            Assert.Null(ds.ExecuteScalarList("SELECT nID FROM [NoSuchTable]", ",", ""));
            SQLStatementBuilder missing = new SQLStatementBuilder();
            missing.Select("nID", "NoSuchTable");
            Assert.Null(ds.Execute_GetIDs(missing));

            SQLStatementBuilder named = new SQLStatementBuilder();
            named.Select("nID", "Colors");
            // The apostrophe in Robin's Egg must not break the statement. Both IN conditions must
            // hold, so the names Red and Blue and the ids 1 and 3 leave rows 1 and 3.
            named.AddINCondition("tName", new List<string> { "Red", "Blue", "Robin's Egg" });
            named.AddINCondition("nID", new List<string> { "1", "3" });
            Assert.Equal(new[] { 1, 3 }, ds.Execute_GetIDs(named));

            // Grouping by fActive counts 1 inactive and 2 active rows, and the Union adds a row of
            // 0. The ids are sorted before comparing, so their order from the query doesn't
            // matter.
            SQLStatement grouped = new SQLStatement(SQLStatement.StatementType.Select) { Select = "COUNT(*)", From = "[Colors]", GroupBy = "fActive", Union = "SELECT 0" };
            Assert.Equal(new[] { 0, 1, 2 }, ds.Execute_GetIDs(grouped).OrderBy(id => id));
        }

        [Fact]
        public void StatementsCountFetchRangesAndUpdate()
        {
            VNDataStore ds = ColorsStore();
            SQLStatement all = new SQLStatement(SQLStatement.StatementType.Select) { Select = "nID, tName", From = "[Colors]", OrderBy = "tName" };

            Assert.Equal(3, ds.GetCount(all));
            // The statement orders by tName (Blue, Green, Red), and the range from 1 to 2 is
            // expected to give its first two rows.
            DataTable firstTwo = ds.ExecuteQuery(all.GetFetchRangeSQL(1, 2, "nID").GetSQL()).Tables[0];
            Assert.Equal(new[] { "Blue", "Green" }, firstTwo.Rows.Cast<DataRow>().Select(r => (string)r["tName"]));

            SQLStatementBuilder top = new SQLStatementBuilder();
            top.Select("tName", "Colors", 1);
            // AndToAllWhere is given the clause with its own WHERE keyword. Ids above 1 leave
            // Green and Blue, and only Green contains ree.
            top.AndToAllWhere("WHERE nID > 1");
            top.AddLikeCondition("tName", "ree", true);
            Assert.Equal("Green", ds.ExecuteScalar(top));

            SQLStatementBuilder update = new SQLStatementBuilder();
            update.Start_Update("Colors");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The date is added while the thread uses a culture whose time separator is a dot.
            // Reading back 07:08:09 shows AddUpdateSet writes it in a form the database reads
            // whatever the culture is. The finally puts the thread's culture back for the code
            // that runs after.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");     // time separator '.'
            try
            {
                update.AddUpdateSet("dAdded", new DateTime(2024, 5, 6, 7, 8, 9));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // With no value given, the field is expected to become NULL, as the DBNull assertion
            // below shows.
            update.AddUpdateSet("tName");
            update.AddEqualCondition("nID", 3);
            ds.ExecuteNonQuery(update);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), ds.ExecuteScalar("SELECT dAdded FROM [Colors] WHERE nID = 3"));
            Assert.Equal(DBNull.Value, ds.ExecuteScalar("SELECT tName FROM [Colors] WHERE nID = 3"));
        }

        [Fact]
        public void TablesAndViewsAreCreatedAndAltered()
        {
            VNDataStore ds = ColorsStore();
            DBTable colors = ds.GetTable("Colors");

            // Table names are matched without regard to case, so colors finds Colors.
            Assert.True(ds.GetTable("colors").Exists());
            Assert.False(ds.GetTable("Shapes").Exists());
            Assert.True(colors.AddField("tCode", DataType.Password, 20));
            Assert.True(colors.FieldExists("tCode"));
            Assert.True(colors.DeleteField("tCode"));
            Assert.False(colors.FieldExists("tCode"));
            // Adding a field to a table that doesn't exist returns false instead of throwing.
            Assert.False(ds.GetTable("Shapes").AddField("tCode", DataType.Text, 20));
            Assert.True(colors.RecordExists("tName", "Blue"));
            Assert.False(colors.RecordExists(7, "nID"));
            // GetMax gives the highest nID, 3, and GetRecordValue reads tName from the row whose
            // nID is 2.
            Assert.Equal(3, colors.GetMax("nID", ""));
            Assert.Equal("Green", colors.GetRecordValue(2, "nID", "tName"));

            // Only the two active rows (Red and Blue) are seen through the view. After Delete,
            // ExistsInDB is false.
            SQLViewMgr views = new SQLViewMgr(ds);
            views.Create("vActive", "SELECT * FROM [Colors] WHERE fActive = 1");
            Assert.True(views.ExistsInDB("vActive"));
            Assert.Equal(2, ds.ExecuteScalar("SELECT COUNT(*) FROM [vActive]"));
            views.Delete("vActive");
            Assert.False(views.ExistsInDB("vActive"));
        }

        /// <summary>
        /// Builds a cenDef store from the CyneZo.sql schema and adds three fields. Field 5, Color,
        /// takes its values from the cenDat table Colors. Two fields are named Owner: id 3 with
        /// nRelationshipType 1 and id 8 with -1.
        /// </summary>
        private FieldCollection Fields(VNDataStore data)
        {
            VNDataStore def = TestData.NewStore(_server, "Def", VNDataStore.DataStoreType.cenDef, TestData.RepoFile("006_CyneZo", "Schema", "CyneZo.sql"));
            def.ExecuteNonQuery("INSERT INTO [tblDtsFields] ([nID], [tName], [tCaption], [tOrigCaption], [nDataType], [nRelationshipType], [tFieldValuesTable], [nValueTableDSType]) VALUES "
                + "(5, 'Color', 'Colour', 'pncolor', 103, -1, 'Colors', 32), (3, 'Owner', 'Owner', 'pnowner', 10, 1, NULL, 0), (8, 'Owner', 'Owner 2', '', 10, -1, NULL, 0)");
            return new FieldCollection(TestData.Collection(data, def), "tblDtsFields");
        }

        [Fact]
        public void FieldsOfAProjectAreFoundByIdGidAndName()
        {
            FieldCollection fields = Fields(ColorsStore());

            Assert.Equal("Color", fields.GetField(5).Name);
            // A string finds a field by its tOrigCaption, without regard to case: PNCOLOR finds
            // pncolor, id 5.
            Assert.Equal(5, fields.GetField("PNCOLOR").ID);
            // Of the two Owner fields, the plain lookup is expected to give 8. Given the
            // relationship type and the candidate ids 3 and 8, it gives 3, the only one with
            // nRelationshipType 1.
            Assert.Equal(8, fields.GetFirstField("Owner").ID);
            Assert.Equal(3, fields.GetFirstField("Owner", TableRelationshipType.RelationshipType1_1Table, new[] { 3, 8 }).ID);
            // Given false, a name that no field has gives null.
            Assert.Null(fields.GetField("pnnothing", false));
            Assert.Equal(0, fields.GetField(5).ChoiceValues.GetID("Red"));     // its choice table is not defined
        }

        [Fact]
        public void ChoiceTablesAreCreatedFilledAndRead()
        {
            // This data store has the CyneZo schema too, which supplies tblDtsFieldValueTables for
            // RegisterInDB. Its Colors table is made by CreateInDB.
            VNDataStore data = TestData.NewStore(_server, "Data", VNDataStore.DataStoreType.cenDat, TestData.RepoFile("006_CyneZo", "Schema", "CyneZo.sql"));
            FieldCollection fields = Fields(data);
            VNDataStoreCollection coll = TestData.Collection(data);
            ChoiceTable created = new ChoiceTable { SourceTableName = "Colors", DSType = VNDataStore.DataStoreType.cenDat, ID = 1, Name = "Colors" };
            created.CreateInDB(data);
            created.RegisterInDB(data);
            // Registering the same table a second time leaves a single row.
            created.RegisterInDB(data);
            Assert.Equal(1, data.ExecuteScalar("SELECT COUNT(*) FROM [tblDtsFieldValueTables]"));

            ChoiceTable choices = fields.GetField(5).ChoiceValues;
            // Red is added once, even though it is given twice, so Red is 1 and Blue is 2. GetID
            // ignores case, and an unknown value gives 0.
            choices.AddChoicesToDB(new[] { "Red", "Blue", "Red" });
            Assert.Equal(2, choices.GetID("blue"));
            Assert.Equal(0, choices.GetID("Purple"));
            // Gives the value with id 1 in the choice table of the field named Color.
            Assert.Equal("Red", fields.GetLookupTableName("Color", 1));
            Assert.True(new ChoiceTable("Colors", VNDataStore.DataStoreType.cenDat, coll).ValueExists("Blue"));

            DataAccessChoiceTable list = fields.GetField(5).GetChoiceList(coll);
            // WhereConditions is SQL text that narrows GetAll, so without Red only Blue is left.
            list.WhereConditions = "tName <> 'Red'";
            Assert.Equal(new[] { "Blue" }, list.GetAll().Select(c => c.Name));
        }

        [Fact]
        public void AliasTableMatchesEachValueOnItsOwn()
        {
            VNDataStore ds = ColorsStore();
            ds.ExecuteNonQuery("CREATE TABLE [Colors_Alias] ([nId] INT, [tName] NVARCHAR(50))");
            ds.ExecuteNonQuery("INSERT INTO [Colors_Alias] VALUES (1, 'Rouge'), (3, 'Bleu')");
            // The aliases are read from Colors_Alias, the table's name followed by _Alias.
            // MatchValue gives the matching rows with their Id, or null when none match.
            DataAccessAliasTable aliases = new DataAccessAliasTable(ds, "Colors");

            Assert.Equal(1, aliases.MatchValue("tName", "Rouge").Single().Id);
            Assert.Equal(3, aliases.MatchValue("tName", "Bleu").Single().Id);
            Assert.Null(aliases.MatchValue("tName", "Vert"));
        }

        [Fact]
        public void TablesAreComparedAndExportedToAdoXmlAndJson()
        {
            DataTable table = ColorsStore().ExecuteQuery("SELECT nID, tName, '' AS tSID FROM [Colors] ORDER BY nID").Tables[0];
            VNDataTable data = new VNDataTable(table);
            string previous = Path.Combine(_server, "previous.xml");
            // tSID is filled from nID and tName joined by the underscore, so row 1 gets 1_Red.
            // Saving twice to the same file still leaves three rows.
            data.SaveToADOXML(previous, new[] { "nID", "tName" }, "tSID", "_");
            data.SaveToADOXML(previous, new[] { "nID", "tName" }, "tSID", "_");
            DataTable saved = XML.XMLADOFileToDataSet(previous).Tables[0];
            Assert.Equal(new[] { "1_Red", "2_Green", "3_Blue" }, saved.Rows.Cast<DataRow>().Select(r => (string)r["tSID"]));

            // ToJSON(2) is expected to write two objects, which are counted by their opening
            // braces.
            Assert.Equal(2, data.ToJSON(2).Split('{').Length - 1);

            table.Rows[1]["tName"] = "Lime";
            table.Rows.Add(4, "Pink", "");
            TableComparisonResults results = new TableComparisonResults();
            // Row 2 now differs from the saved file, and row 4 isn't in it. missing.xml doesn't
            // exist and is passed over. The result is one changed row and id 4 not found, and the
            // table's own names stay as they were set.
            data.SearchRowsInFiles(new[] { Path.Combine(_server, "missing.xml"), previous }, new List<string> { "1", "2", "3", "4" }, "nID", new[] { "tSID" }, ref results);
            Assert.Equal(1, results.ChangedCount);
            Assert.Equal(new[] { "4" }, results.IDsNotFound);
            Assert.Equal(new[] { "Lime", "Pink" }, table.Rows.Cast<DataRow>().Select(r => (string)r["tName"]));
        }

        [Fact]
        public void DatabasesAreScriptedFromAFolder()
        {
            // Each database has a folder holding DBInfo.ini, which gives its name, ClientDB here,
            // plus a Schema folder and a Data folder of scripts.
            string scripts = Path.Combine(_server, "scripts", "Client");
            Directory.CreateDirectory(Path.Combine(scripts, "Schema"));
            Directory.CreateDirectory(Path.Combine(scripts, "Data"));
            File.WriteAllText(Path.Combine(scripts, "DBInfo.ini"), "[DBInfo]\nName=ClientDB\n");
            File.WriteAllText(Path.Combine(scripts, "Schema", "1.sql"), "CREATE TABLE [dbo].[Sites]([nID] [int] NOT NULL, [tName] [nvarchar](max) NULL)");
            File.WriteAllText(Path.Combine(scripts, "Data", "1.sql"), "INSERT [dbo].[Sites] ([nID], [tName]) VALUES (1, N'North')\nINSERT [dbo].[Sites] ([nID], [tName]) VALUES (2, N'South')\n");

            Assert.True(new SQLScripter().CreateDBsFromFolder(Path.Combine(_server, "scripts"), _server));
            // Opens the created database from the same server folder as a cenClientDB store and
            // reads the two inserted rows back.
            VNDataStore created = new VNDataStore(TestData.DataStoreRow(_server, "ClientDB", VNDataStore.DataStoreType.cenClientDB));
            Assert.Equal("North,South", created.ExecuteScalarList("SELECT tName FROM [Sites] ORDER BY nID", ",", ""));
            // A second run over the same folder is expected to return false.
            Assert.False(new SQLScripter().CreateDBsFromFolder(Path.Combine(_server, "scripts"), _server));
        }
    }
}
