/*
 * Runs the exporter end to end and checks both the files it leaves and the requests it posts. The
 * test writes the settings, data store and rule files beside the exporter's assembly, seeds a
 * source table, starts an HttpListener whose background loop fills a concurrent queue, and clears
 * the output folder. QueryAndTransfer is then called twice. The first call must upload the whole
 * range. The second, after one row changes, must upload only that row as a diff. A rule on a
 * missing table must leave no files and a log entry.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CyneZo;
using MqUtilsNET;
using VNExtConnector;
using Xunit;

namespace BackEnd.Tests
{
    public class ESATests
    {
        // ESA reads its settings beside MqDataExporter.exe, which sits in the tests' folder
        private readonly string _app = Path.GetDirectoryName(typeof(ESA).Assembly.Location);

        /// <summary>
        /// Each argument becomes one z:row element with those attributes inside the rowset
        /// namespaces, so a call with no rows writes an empty rs:data.
        /// </summary>
        private void AdoXml(string file, params string[] rows)
        {
            File.WriteAllText(Path.Combine(_app, file), "<xml xmlns:rs=\"urn:schemas-microsoft-com:rowset\" xmlns:z=\"#RowsetSchema\"><rs:data>"
                + string.Concat(rows.Select(r => "<z:row " + r + "/>")) + "</rs:data></xml>", Encoding.UTF8);
        }

        [Fact]
        public void ExportUploadsTheFullRangeThenADiffOfTheChangedRow()
        {
            string server = TestData.NewFolder(), output = Path.Combine(_app, "Output");
            MqEventLog.LogFile = Path.Combine(server, "MqEventLog.log");
            VNDataStore source = TestData.NewStore(server, "Source", VNDataStore.DataStoreType.cenDat);
            source.ExecuteNonQuery("CREATE TABLE [Computers] ([tSID] NVARCHAR(20), [tName] NVARCHAR(50))");
            source.ExecuteNonQuery("INSERT INTO [Computers] VALUES ('1', 'PC1'), ('2', 'PC2'), ('3', 'PC3')");

            string url = TestData.FreeUrl();
            HttpListener receiver = new HttpListener();
            receiver.Prefixes.Add(url);
            receiver.Start();
            ConcurrentQueue<string> uploads = new ConcurrentQueue<string>();
            Task.Run(() =>
            {
                while (receiver.IsListening)
                {
                    HttpListenerContext c = receiver.GetContext();
                    // Each request is recorded as method, path with query, and body, so one string
                    // comparison checks the address, import rule, file name and content together.
                    uploads.Enqueue(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " " + new StreamReader(c.Request.InputStream).ReadToEnd());
                    c.Response.Close();
                }
            });

            // Setting 1 is the upload address. The assertions expect setting 2 appended to each
            // exported tSID, so '1' becomes '1_North'.
            AdoXml("MqExportSettings.xml", "nID=\"1\" tValue=\"" + url + "upload\"", "nID=\"2\" tValue=\"North\"");
            AdoXml("MqExportDS.xml", "tName=\"Source\" tLocation=\"" + server + "\"");
            DataTable rules = new DataTable("Rule");
            foreach (string column in new[] { "tSQLSelect", "tSQLFrom", "tTargetPath", "tImportRuleFolder" })
                rules.Columns.Add(column);
            // The Printers rule is listed first and names a table the source never gets.
            rules.Rows.Add("tSID, tName", "[Printers]", "Printers", "Inventory");
            rules.Rows.Add("tSID, tName", "[Computers]", "Computers", "Inventory");
            new DataSet { Tables = { rules } }.WriteXml(Path.Combine(_app, "VNExportRules.xml"));
            // Old output is removed so the first run finds no earlier LastTx files.
            if (Directory.Exists(output))
                Directory.Delete(output, true);

            new ESA().QueryAndTransfer();
            string full = Path.Combine(output, "LastTx", "Computers_1-100.range.xml");
            Assert.Equal(new[] { "1_North", "2_North", "3_North" }, XML.XMLADOFileToDataSet(full).Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["tSID"]));
            // Single also shows that the Printers rule posted nothing.
            Assert.Equal("POST /upload?ImpID=Inventory&FN=Computers_1-100.range.xml " + File.ReadAllText(full), uploads.Single());

            source.ExecuteNonQuery("UPDATE [Computers] SET [tName] = 'PC2b' WHERE [tSID] = '2'");
            new ESA().QueryAndTransfer();
            receiver.Stop();
            string diff = Path.Combine(output, "LastTx", "Computers_1-100.diff.xml");
            DataRow changed = XML.XMLADOFileToDataSet(diff).Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal(new[] { "2_North", "PC2b" }, new[] { changed["tSID"], changed["tName"] });
            Assert.Equal("POST /upload?ImpID=Inventory&FN=Computers_1-100.diff.xml " + File.ReadAllText(diff), uploads.Last());
            // Only the diff was added on the second run; the unchanged rows were not posted again.
            Assert.Equal(2, uploads.Count);

            Assert.Empty(Directory.GetFiles(output, "Printers*", SearchOption.AllDirectories));
            Assert.Contains("FROM [Printers]", File.ReadAllText(MqEventLog.LogFile));
        }
    }
}
