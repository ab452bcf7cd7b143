/*
 * Drives the SLA evaluator through the same start and stop calls the service uses, and also calls
 * one SLA's escalation directly, on projects each test builds. AssetsUnderSLA seeds one asset
 * discovered two hours ago and one discovered ten minutes ago, so only record 1 is overdue. The
 * first test polls a local mail receiver until a mail arrives, stops the engine, and checks that
 * only the project with the SLA feature was escalated, and only once. The second test checks the
 * due date that an escalation writes while the Thai culture is current.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using CyneZo;
using EvroTo;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The SLA evaluator thread (002 MqEvaluatorEngine), started and stopped as the service MqCenService does it, on an
    /// installation that the test builds.
    /// </summary>
    public class EvroToTests
    {
        private readonly ProductData _data = new ProductData();

        public EvroToTests()
        {
            // The log file setting is static, so each test points it into its own installation
            // root.
            MqEventLog.LogFile = Path.Combine(_data.Root, "MqEventLog.log");
        }

        /// <summary>The service, as its threads see it</summary>
        internal sealed class ServiceControl : IMqServiceControl
        {
            /// <summary>
            /// Counts StopService calls; the escalation test expects zero.
            /// </summary>
            public int Stops;

            public void StopService()
            {
                Stops++;
            }
        }

        /// <summary>Waits (30 s at most) for the condition</summary>
        internal static bool Until(Func<bool> condition)
        {
            // Checks the condition before each 200 ms sleep, about 150 checks over 30 s, and
            // returns true as soon as it holds.
            for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(200))
                if (condition())
                    return true;
            return false;
        }

        /// <summary>A project of assets under the SLA "audited within an hour of their discovery", escalated by mail</summary>
        private VNDataStore AssetsUnderSLA(int id, string name)
        {
            VNDataStore project = _data.AddProject(id, name, VNProject.ProjTemplate.ptInventory, ProductData.Schema("MqCenCore", "Inventory.sql"),
                ProductData.Schema("MqCenCore", "Actions.sql"), ProductData.Schema("MqCenCore", "SLA.sql"));
            project.ExecuteNonQuery("INSERT INTO [tblSLAs] VALUES (1, 'Audit', 9, 60, 1)");
            project.ExecuteNonQuery("INSERT INTO [tblSLALevels] VALUES (1, 1, 0, 'vizor@example.com', 'desk@example.com', 'Audit overdue', 'Audit the asset')");
            // These dates are formatted in the current culture's calendar, so the method must run
            // before any test changes the culture, as the Thai test does.
            project.ExecuteNonQuery("INSERT INTO [Assets] ([nID], [Name], [LastDiscovery]) VALUES (1, 'PC1', '" + DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss")
                + "'), (2, 'PC2', '" + DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss") + "')");
            return project;
        }

        [Fact]
        public void ARecordPastTheTargetOfItsSLAIsEscalatedOnceAndItsActionExecutedInProjectsWithTheSLAFeature()
        {
            using (MaintenanceTests.SmtpReceiver smtp = new MaintenanceTests.SmtpReceiver())
            {
                _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.SLA_EVALUATOR_FREQUENCY, "1");
                _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.SMTPServer, "127.0.0.1:" + smtp.Port);
                VNDataStore withoutFeature = AssetsUnderSLA(10, "Assets");
                VNDataStore withFeature = AssetsUnderSLA(11, "Desk");
                // Project 10 has the same SLA and assets but not the feature, so it must stay
                // untouched.
                _data.System.ExecuteNonQuery("INSERT INTO [tblProjectFeatures] VALUES (11, " + (int)VNProject.ProjectFeature.SLA + ")");

                ServiceControl service = new ServiceControl();
                MqEvaluatorEngine engine = new MqEvaluatorEngine();
                engine.OnStart(service);
                try
                {
                    // OnStop in finally stops the evaluator thread even when no mail arrives
                    // within 30 s.
                    Assert.True(Until(() => smtp.Mails.Count > 0));
                }
                finally
                {
                    engine.OnStop();
                }

                // Checked after the stop, so one mail means one escalation over every pass the
                // engine made.
                Assert.Contains("Subject: Audit overdue (record 1)", Assert.Single(smtp.Mails));
                // Exactly one escalation row is expected: level 1 for record 1.
                Assert.Equal("1:1", withFeature.ExecuteScalar("SELECT GROUP_CONCAT([nLevelID] || ':' || [nRecordID]) FROM [tblSLAEscalations]"));
                Assert.Equal(1, MqCenUtils.IfNullL(withFeature.ExecuteScalar("SELECT COUNT(*) FROM [tblActions] WHERE [dExecuted] IS NOT NULL")));
                Assert.Equal(0, MqCenUtils.IfNullL(withoutFeature.ExecuteScalar("SELECT COUNT(*) FROM [tblActions]")) + MqCenUtils.IfNullL(withoutFeature.ExecuteScalar("SELECT COUNT(*) FROM [tblSLAEscalations]")));
                Assert.Equal(0, service.Stops);
            }
        }

        [Fact]
        public void AnEscalationUnderAnotherCalendarIsDueNow()
        {
            VNDataStore desk = AssetsUnderSLA(11, "Desk");
            MqCensusSessionCore session = ProductData.OpenSession();
            VNProject project = session.OpenProject(11);
            MqSLACol slas = new MqSLACol(session, project);
            slas.Load();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // The Thai culture's default calendar is the Buddhist one, 543 years ahead of the
                // Gregorian, so a date built through the current culture would fall far from this
                // year.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
                slas.Get(1).DoEscalation(session, project);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                // The culture is restored and the session closed even if the escalation throws.
                session.CloseSession();
            }

            // Read after the culture is restored, the due date must fall in the current Gregorian
            // year.
            Assert.Equal(DateTime.Now.Year, MqCenUtils.IfNullDate(desk.ExecuteScalar("SELECT [dDue] FROM [tblActions]")).Year);
        }
    }
}
