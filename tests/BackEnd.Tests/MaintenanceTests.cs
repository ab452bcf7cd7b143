/*
 * Runs the integration service's maintenance steps one at a time against an installation built per
 * test. The steps are: asset cost from type, last audit from discovery, reconciling installations
 * with their asset instances when the internal task is due, money transactions, and sending due
 * actions by mail. Each test seeds Inventory, Licensing or System tables, opens a session, calls
 * the step as the service does, closes the session, then reads columns back. SmtpReceiver is a
 * small mail server on a free loopback port that the action and SLA tests point the SMTP setting
 * at; it keeps the text of each message.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The maintenance tasks of the integration service (008 ServiceTasksExecuter), through the classes it calls,
    /// called as it calls them, on an installation that each test builds.
    /// </summary>
    public class MaintenanceTests
    {
        /// <summary>
        /// Filter for InstallationsCollection; the assertions show the Editor installation, which
        /// has no asset type, left as it was.
        /// </summary>
        private const string Criteria = " [Asset_Type] IS NOT NULL ";

        private readonly ProductData _data = new ProductData();
        private readonly VNDataStore _inventory;
        private readonly VNDataStore _licensing;

        public MaintenanceTests()
        {
            MqEventLog.LogFile = Path.Combine(_data.Root, "MqEventLog.log");
            _inventory = _data.Store("Inventory");
            _licensing = _data.AddProject(2, "Licensing", VNProject.ProjTemplate.Licensing,
                ProductData.Schema("MqCenCore", "Licensing.sql"), ProductData.Schema("MqCenCore", "Actions.sql"));
        }

        /// <summary>
        /// Date text in the same layout as the literals the tests seed.
        /// </summary>
        private static string Date(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private static object[] Column(VNDataStore store, string sql)
        {
            // First column of each row, with DBNull turned into null so assertions can expect
            // null.
            return store.ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>().Select(r => r[0] == DBNull.Value ? null : r[0]).ToArray();
        }

        [Fact]
        public void AnAssetWithATypeAndNoCostGetsTheCostOfItsType()
        {
            _inventory.ExecuteNonQuery("INSERT INTO [AssetTypes] VALUES (1, 'Laptop', 1200.5), (2, 'Cable', NULL)");
            _inventory.ExecuteNonQuery("INSERT INTO [Assets] ([nID], [Name], [Asset_Type], [Cost]) VALUES "
                + "(1, 'PC1', 1, NULL), (2, 'PC2', 1, 999), (3, 'Cable1', 2, NULL), (4, 'Chair', NULL, NULL)");

            MqCensusSessionCore session = ProductData.OpenSession();
            new AssetMaintenance(session).SetAssetTypeCost();
            session.CloseSession();

            // Only asset 1 takes its type's cost. Asset 2 keeps its own 999, asset 3's type has no
            // cost, and asset 4 has no type. IfNullCurrency makes the values decimals.
            Assert.Equal(new object[] { 1200.5m, 999m, null, null },
                Column(_inventory, "SELECT [Cost] FROM [Assets] ORDER BY [nID]").Select(c => c == null ? (object)null : MqCenUtils.IfNullCurrency(c)));
        }

        [Fact]
        public void AnAssetDiscoveredSinceItsLastAuditGetsItsDiscoveryAsLastAudit()
        {
            // In order: never audited, audited before discovery, audited after discovery, and
            // never discovered.
            _inventory.ExecuteNonQuery("INSERT INTO [Assets] ([nID], [Name], [LastDiscovery], [LastAudit]) VALUES "
                + "(1, 'PC1', '2024-03-01 10:00:00', NULL), (2, 'PC2', '2024-03-01 10:00:00', '2024-01-15 09:00:00'), "
                + "(3, 'PC3', '2024-03-01 10:00:00', '2024-04-01 08:00:00'), (4, 'PC4', NULL, NULL)");

            MqCensusSessionCore session = ProductData.OpenSession();
            new AssetMaintenance(session).AutoSetLastAudit();
            session.CloseSession();

            // The first two take the discovery time; the later audit and the missing discovery
            // leave rows 3 and 4 as they were.
            Assert.Equal(new object[] { new DateTime(2024, 3, 1, 10, 0, 0), new DateTime(2024, 3, 1, 10, 0, 0), new DateTime(2024, 4, 1, 8, 0, 0), null },
                Column(_inventory, "SELECT [LastAudit] FROM [Assets] ORDER BY [nID]").Select(d => d == null ? (object)null : MqCenUtils.IfNullDate(d)));
        }

        /// <summary>As ServiceTasksExecuter.ReconcileInstallations: runs when the internal task is due</summary>
        private static void ReconcileInstallations(MqCensusSessionCore session)
        {
            // The task's interval and last run come from the internal-task item that
            // InstallationsAndInstances writes.
            ScheduledTask task = session.Settings.GetInternalTask(ConfigurationItemManager.ScheduledTaskSubType.reconcileInstallations);
            // Nothing is opened or stored unless the task is due, so an early call changes no row.
            if (task.IsTimeToRun())
            {
                // Opened first so that Projects.Get finds the Licensing project.
                session.OpenProject(VNProject.ProjTemplate.Licensing);
                InstallationsCollection allowedInstalls = new InstallationsCollection(session.Projects.Get(VNProject.ProjTemplate.Licensing), false, Criteria);
                allowedInstalls.ReconcileWithAssetInstances(session);
                // Stored only after reconciling, so a reconcile that throws leaves the task due.
                task.SetLastRun();
            }
        }

        private void InstallationsAndInstances(string lastRun)
        {
            // Interval 60 and the given last run; the tests expect a null last run to be due and
            // one ten minutes old not to be.
            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.InternalTask, (int)ConfigurationItemManager.ScheduledTaskSubType.reconcileInstallations, "", 60, lastRun);
            // Installed starts at 5 and 7. The Office instances carry sequences 3 and NULL, and
            // the Editor instance carries 4.
            _licensing.ExecuteNonQuery("INSERT INTO [Installations] VALUES (1, 'Office', 5, 5), (2, 'Editor', NULL, 7)");
            _inventory.ExecuteNonQuery("INSERT INTO [Assets] ([nID], [Name], [Asset_Type], [Installation], [InstallationSequence]) VALUES "
                + "(10, 'Office on PC1', 5, 1, 3), (11, 'Office on PC2', 5, 1, NULL), (12, 'Editor on PC1', NULL, 2, 4)");
        }

        [Fact]
        public void InstallationsAreReconciledWithTheirAssetInstancesWhenTheTaskIsDue()
        {
            InstallationsAndInstances(null);

            MqCensusSessionCore session = ProductData.OpenSession();
            ReconcileInstallations(session);
            session.CloseSession();

            // Office allows instances: it has two, numbered 1 and 2. Editor has no asset type: it is left as it was.
            Assert.Equal(new object[] { 2, 7 }, Column(_licensing, "SELECT [Installed] FROM [Installations] ORDER BY [nID]").Select(MqCenUtils.IfNullL).Cast<object>());
            // Office's two instances are renumbered 1 and 2 in nID order; Editor's instance keeps
            // 4.
            Assert.Equal(new object[] { 1, 2, 4 }, Column(_inventory, "SELECT [InstallationSequence] FROM [Assets] ORDER BY [nID]").Select(MqCenUtils.IfNullL).Cast<object>());
            // The task is the only configuration item, and its LastRun is now set.
            Assert.NotNull(Column(_data.Store("Settings"), "SELECT [LastRun] FROM [ConfigurationItems]").Single());
        }

        [Fact]
        public void InstallationsAreNotReconciledBeforeTheTaskIsDue()
        {
            InstallationsAndInstances(Date(DateTime.Now.AddMinutes(-10)));

            MqCensusSessionCore session = ProductData.OpenSession();
            ReconcileInstallations(session);
            session.CloseSession();

            // Unchanged: the counts stay 5 and 7, and the NULL sequence reads as 0 through
            // IfNullL.
            Assert.Equal(new object[] { 5, 7 }, Column(_licensing, "SELECT [Installed] FROM [Installations] ORDER BY [nID]").Select(MqCenUtils.IfNullL).Cast<object>());
            Assert.Equal(new object[] { 3, 0, 4 }, Column(_inventory, "SELECT [InstallationSequence] FROM [Assets] ORDER BY [nID]").Select(MqCenUtils.IfNullL).Cast<object>());
        }

        [Fact]
        public void MoneyTransactionsBookTheCostsOfRecordsAndTheirChanges()
        {
            _inventory.ExecuteNonQuery("INSERT INTO [Assets] ([nID], [Name], [Cost]) VALUES (1, 'PC1', 1200.5), (2, 'Monitor', 300), (3, 'Cable', NULL)");
            // Each transaction as project:record:amount, in insertion order.
            string transactions = "SELECT [nProjectID] || ':' || [nRecordID] || ':' || [cAmount] FROM [tblMoneyTransactions] ORDER BY [nID]";

            MqCensusSessionCore session = ProductData.OpenSession();
            new MoneyTransactionMonitor().Process(session);
            // A second pass over unchanged costs adds nothing, and the cable with a NULL cost gets
            // no transaction.
            new MoneyTransactionMonitor().Process(session);
            Assert.Equal(new object[] { "1:1:1200.5", "1:2:300" }, Column(_data.System, transactions));

            _inventory.ExecuteNonQuery("UPDATE [Assets] SET [Cost] = 1000 WHERE [nID] = 1");
            // The change from 1200.5 to 1000 is booked as a new row with the difference: 1000 -
            // 1200.5 = -200.5.
            new MoneyTransactionMonitor().Process(session);
            session.CloseSession();
            Assert.Equal(new object[] { "1:1:1200.5", "1:2:300", "1:1:-200.5" }, Column(_data.System, transactions));
        }

        [Fact]
        public void DueActionsAreSentOnceAndNotAgain()
        {
            using (SmtpReceiver smtp = new SmtpReceiver())
            {
                _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.SMTPServer, "127.0.0.1:" + smtp.Port);
                // One action is due an hour ago and one is due tomorrow.
                _licensing.ExecuteNonQuery("INSERT INTO [tblActions] ([nID], [tFrom], [tTo], [tSubject], [tBody], [dDue]) VALUES "
                    + "(1, 'vizor@example.com', 'desk@example.com', 'SLA breached', 'Call 12 is late', '" + Date(DateTime.Now.AddHours(-1)) + "'), "
                    + "(2, 'vizor@example.com', 'desk@example.com', 'SLA due tomorrow', 'Call 13', '" + Date(DateTime.Now.AddDays(1)) + "')");

                MqCensusSessionCore session = ProductData.OpenSession();
                new MqHRITActionExec.MqHRITActionExec().ExecuteActions(session);
                // The second call must send nothing more, since the first set dExecuted on the
                // action it sent.
                new MqHRITActionExec.MqHRITActionExec().ExecuteActions(session);
                session.CloseSession();

                string mail = Assert.Single(smtp.Mails);
                Assert.Contains("Subject: SLA breached", mail);
                Assert.Contains("To: desk@example.com", mail);
                // dExecuted is set on the sent action only; the future one stays NULL.
                object[] executed = Column(_licensing, "SELECT [dExecuted] FROM [tblActions] ORDER BY [nID]");
                Assert.NotNull(executed[0]);
                Assert.Null(executed[1]);
            }
        }

        /// <summary>A mail server on 127.0.0.1 that accepts every mail and keeps its text</summary>
        internal sealed class SmtpReceiver : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which Port reads back after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly ConcurrentQueue<string> Mails = new ConcurrentQueue<string>();

            public SmtpReceiver()
            {
                _listener.Start();
                // Accepting runs on a pool thread so the constructor returns with the listener
                // already listening.
                Task.Run(() => Accept());
            }

            public int Port
            {
                get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
            }

            private void Accept()
            {
                try
                {
                    // Serves one client at a time until Stop makes AcceptTcpClient throw, which
                    // ends the loop.
                    while (true)
                        using (TcpClient client = _listener.AcceptTcpClient())
                            Converse(client);
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }

            private void Converse(TcpClient client)
            {
                // Reads give up after 10 s without data.
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                // CRLF line ends as SMTP requires, and AutoFlush so each reply is sent before the
                // next read.
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 localhost");
                string line;
                // Every command other than DATA and QUIT, such as HELO, MAIL or RCPT, gets 250.
                while ((line = reader.ReadLine()) != null)
                {
                    // Message lines are kept up to the lone '.' that ends the data, and that line
                    // itself is not kept; 250 then acknowledges the message.
                    if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        StringBuilder mail = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".")
                            mail.AppendLine(line);
                        Mails.Enqueue(mail.ToString());
                        writer.WriteLine("250 Queued");
                    }
                    else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                    {
                        // QUIT ends this client's conversation; the loop then accepts the next
                        // client.
                        writer.WriteLine("221 Bye");
                        return;
                    }
                    else
                        writer.WriteLine("250 OK");
                }
            }

            public void Dispose()
            {
                // Stopping the listener makes the pending accept throw, which ends the Accept
                // loop.
                _listener.Stop();
            }
        }
    }
}
