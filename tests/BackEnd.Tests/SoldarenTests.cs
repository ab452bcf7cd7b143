using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CyneZo;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using SoldaRen;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The mail integration thread (003 MqPopEngine with CSoldaRenSession), started and stopped as the service
    /// MqCenService does it, on an installation with one project of two enabled mail integrations and a disabled one.
    /// Chilkat's mail component is not unlocked here (its licence check), so each mailbox is read up to that gate.
    /// </summary>
    public class SoldarenTests
    {
        private static readonly string[] Enabled = { "support@example.com", "sales@example.com" };

        private readonly ProductData _data = new ProductData();
        private readonly VNDataStore _mail;
        private readonly string _log;

        public SoldarenTests()
        {
            // The engine's event log is pointed at this test's own folder, so the assertions read
            // only what this run wrote.
            _log = MqEventLog.LogFile = Path.Combine(_data.Root, "MqEventLog.log");
            // A poll interval of "1" makes the thread reach the mailboxes soon after start instead
            // of waiting out the default.
            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.PopServiceInterval, "1");
            _mail = _data.AddProject(10, "Mail", VNProject.ProjTemplate.ptInventory, ProductData.Schema("MqCenCore", "Inventory.sql"), ProductData.Schema("MqCenCore", "MailIntegration.sql"));
            _data.System.ExecuteNonQuery("INSERT INTO [tblProjectFeatures] VALUES (10, " + (int)VNProject.ProjectFeature.MailIntegration + ")");
            // Integration 3 has bEnabled 0; RunUpToTheGate checks that it never shows up in the
            // log.
            _mail.ExecuteNonQuery("INSERT INTO [tblMailIntegrations] ([nID], [tName], [tEMailAddress], [tServer], [bEnabled]) VALUES "
                + "(1, 'Support', 'support@example.com', '127.0.0.1:110', 1), (2, 'Sales', 'sales@example.com', '127.0.0.1:110', 1), (3, 'Old', 'old@example.com', '127.0.0.1:110', 0)");
        }

        /// <summary>Runs the mail thread until the log has the gate of each enabled mailbox in the method, and returns the log</summary>
        private string RunUpToTheGate(string method)
        {
            MqPopEngine engine = new MqPopEngine();
            engine.OnStart(new EvroToTests.ServiceControl());
            try
            {
                // File.Exists is checked first because ReadLog opens with FileMode.Open, which
                // throws until the first log line creates the file.
                Assert.True(EvroToTests.Until(() => File.Exists(_log) && Enabled.All(a => TestData.ReadLog(_log).Contains("MqMessageReader." + method + ", The mailbox of " + a))));
            }
            finally
            {
                // Stopping in finally ends the thread even when the wait times out, so it does not
                // keep writing after the test.
                engine.OnStop();
            }
            string log = TestData.ReadLog(_log);
            // The disabled integration must be neither processed nor read.
            Assert.DoesNotContain("e-mail [old@example.com]", log);
            Assert.DoesNotContain("mailbox of old@example.com", log);
            return log;
        }

        [Fact]
        public void EachEnabledMailIntegrationReadsItsMailboxUpToTheLicenceGate()
        {
            string log = RunUpToTheGate("GetMessages");

            foreach (string address in Enabled)
            {
                Assert.Contains("Running E-mail Integration process against e-mail [" + address + "], which is part of project [Mail]", log);
                Assert.Contains("MqMessageReader.GetMessages, The mailbox of " + address + " could not be read: GetUidls: the component is not unlocked", log);
            }
        }

        [Fact]
        public void AMailSeenUnderAnotherCalendarOrTimeSeparatorKeepsItsDate()
        {
            MqCensusSessionCore session = ProductData.OpenSession();
            IMqMailIntegration support = new MqMailIntegrationManager(session, session.OpenProject(10)).GetMailIntegrations().GetItem(1);
            // No fractional seconds, so the value can survive a text round trip and still compare
            // equal.
            DateTime received = new DateTime(2025, 1, 2, 10, 30, 0);
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // th-TH formats with the Buddhist calendar, so 2025 is written as 2568 (2025 +
                // 543); fi-FI reads with '.' as its time separator. A date stored or parsed as
                // culture text would come back different.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
                support.LogEmailAsRecentlySeen(received, "a1", true);
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
                Assert.Equal(received, support.GetOldestRecentlySeenEmailDate(received.AddDays(-1)));
            }
            finally
            {
                // The culture belongs to the thread, so it is restored for later tests that run on
                // it.
                Thread.CurrentThread.CurrentCulture = culture;
                session.CloseSession();
            }
        }

        [Fact]
        public void EachEnabledMailIntegrityCheckReadsItsMailboxUpToTheLicenceGate()
        {
            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.MailIntegrityInterval, "1");
            // One row per integration, including the disabled one, each seen a day before now.
            string yesterday = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
            _mail.ExecuteNonQuery("INSERT INTO [tblRecentlySeenEmails] VALUES (1, 'a1', '" + yesterday + "', 1), (2, 'b1', '" + yesterday + "', 1), (3, 'c1', '" + yesterday + "', 1)");

            string log = RunUpToTheGate("GetTotalMessagesInMailbox");

            foreach (string address in Enabled)
            {
                Assert.Contains("Running E-mail Integrity Verification process against e-mail [" + address + "], which is part of project [Mail]", log);
                Assert.Contains("MqMessageReader.GetTotalMessagesInMailbox, The mailbox of " + address + " could not be read: CheckMail: the component is not unlocked", log);
            }
        }

        [Fact]
        public void WithoutAPollIntervalTheMailboxesAreReadEveryTwoMinutes()
        {
            // Removing every configuration item leaves no poll interval, so the default of two
            // minutes applies.
            _data.Store("Settings").ExecuteNonQuery("DELETE FROM [ConfigurationItems]");
            MqPopEngine engine = new MqPopEngine();
            engine.OnStart(new EvroToTests.ServiceControl());
            Assert.True(EvroToTests.Until(() => File.Exists(_log) && TestData.ReadLog(_log).Contains("The mailbox of sales@example.com")));
            // One second after the first read, a two-minute interval cannot have started a second
            // pass, so exactly one "Process all projects" line must exist.
            System.Threading.Thread.Sleep(1000);
            engine.OnStop();
            Assert.Single(TestData.ReadLog(_log).Split('\n').Where(line => line.Contains("Process all projects")));
        }
    }
}
