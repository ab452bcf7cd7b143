/*
 * Runs the service tasks, ServiceTasksExecuter.ExecuteAll, against a fresh installation for each
 * test. Connector registers an integration as two Settings configuration items, an ImportSettings
 * rule with its mapping, and an export file in the rule's Import folder. After the run, each test
 * reads the Inventory asset names and the connector's LastRun.
 */
using System;
using System.IO;
using CyneZo;
using MqCenCore;
using RalmeVik;
using Xunit;
using static MqCenCore.ConfigurationItemManager;

namespace BackEnd.Tests
{
    public class RalmeVikTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder as the
        /// working folder.
        /// </summary>
        private readonly ProductData _product = new ProductData();

        /// <summary>An enabled connector of the system with its import rule, and an exported file in the rule's folder</summary>
        private string Connector(Setting setting, ImportManagerTool.ImportRuleID rule, string folder, int intervalHours, int useLocalConnector, string lastRun)
        {
            // The Setting item holds the interval in hours as text; with 0 the integration does
            // not run.
            _product.ConfigurationItem(ConfigurationItemType.Setting, (int)setting, intervalHours.ToString());
            // The Connector item shares the setting's ItemID, which LastRun filters by; a null
            // lastRun stays NULL, so the connector has never run.
            _product.ConfigurationItem(ConfigurationItemType.Connector, (int)setting, "", 0, lastRun, useLocalConnector);
            VNDataStore imports = _product.Store("ImportSettings");
            // The rule takes the enum member's name and the connector's folder; the file rows
            // carry their identity in tSID, which the SCCM test finds again as ExternalID 'SCCM2'.
            imports.ExecuteNonQuery("INSERT INTO [tblImp_Rules] VALUES (" + (int)rule + ", '" + rule + "', '" + folder + "', 1, 'tSID', 2)");
            imports.ExecuteNonQuery("INSERT INTO [tblImp_Mapping] VALUES (" + (int)rule + ", 'Name0', 1), (" + (int)rule + ", 'Model0', 5)");
            string path = Path.Combine(VIZORInstallation.ServerFolder(), "Import", folder);
            Directory.CreateDirectory(path);
            // Two rows per file; for folder "SCCM" they are SCCM1/PC-SCCM and SCCM2/Mac-SCCM. The
            // second Model0 is in double quotes so that it can hold an apostrophe.
            File.WriteAllText(Path.Combine(path, folder + "_1-100.range.xml"), "<xml xmlns:z='#RowsetSchema'><z:row tSID='" + folder + "1' Name0='PC-" + folder + "' Model0='M1'/>"
                + "<z:row tSID='" + folder + "2' Name0='Mac-" + folder + "' Model0=\"O'Neil\"/></xml>");
            return path;
        }

        private string Assets()
        {
            // Names in nID order, joined by commas, so the assertions also check import order; the
            // tests expect "" when nothing was imported.
            return _product.Store("Inventory").ExecuteScalarList("SELECT Name FROM [Assets] ORDER BY nID", ",", "");
        }

        private object LastRun(Setting connector)
        {
            // DBNull.Value while the connector never ran, a DateTime after a run.
            return _product.Store("Settings").ExecuteScalar("SELECT LastRun FROM [ConfigurationItems] WHERE ItemType = 2 AND ItemID = " + (int)connector);
        }

        [Fact]
        public void SetupPreparesTheInstallationFolders()
        {
            // No connectors are registered, so the run alone must create both folders.
            new ServiceTasksExecuter().ExecuteAll();

            Assert.True(Directory.Exists(Path.Combine(VIZORInstallation.ServerFolder(), "Import", "ExternalData")));
            Assert.True(Directory.Exists(VIZORInstallation.ToolsFolder()));
        }

        [Fact]
        public void SCCMExportsWhenDueAndImportsItsFiles()
        {
            string folder = Connector(Setting.SCCMIntegration, ImportManagerTool.ImportRuleID.SCCM_WinComputerSysInfo, "SCCM", 4, 1, null);

            new ServiceTasksExecuter().ExecuteAll();

            Assert.Equal("PC-SCCM,Mac-SCCM", Assets());
            Assert.Equal("O'Neil", _product.Store("Inventory").ExecuteScalar("SELECT Model FROM [Assets] WHERE ExternalID = 'SCCM2'"));
            // An imported file is moved to the Imported subfolder of the rule's folder.
            Assert.True(File.Exists(Path.Combine(folder, "Imported", "SCCM_1-100.range.xml")));
            Assert.IsType<DateTime>(LastRun(Setting.SCCMIntegration));
        }

        [Fact]
        public void VAMAndSolarWindsImportAndKeepTheirLastRunUntilDue()
        {
            // Whole seconds, so the value read back compares exactly in the same format.
            string recent = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss");
            Connector(Setting.VAMIntegration, ImportManagerTool.ImportRuleID.VAMWindowsComputerSysInfo, "VAM", 2, 0, null);
            // It ran five minutes ago with a 2-hour interval, so it is not due.
            string folder = Connector(Setting.SolarWindsIntegration, ImportManagerTool.ImportRuleID.SolarWindsWindowsComputerSysInfo, "SolarWinds", 2, 1, recent);

            new ServiceTasksExecuter().ExecuteAll();

            Assert.Equal("PC-VAM,Mac-VAM,PC-SolarWinds,Mac-SolarWinds", Assets());
            Assert.Equal(DBNull.Value, LastRun(Setting.VAMIntegration));
            Assert.Equal(recent, ((DateTime)LastRun(Setting.SolarWindsIntegration)).ToString("yyyy-MM-dd HH:mm:ss"));

            // This file holds only the first row's new name; the second run updates that asset in
            // place, keeping its position and the other row.
            File.WriteAllText(Path.Combine(folder, "SolarWinds_1-100.diff.xml"), "<xml xmlns:z='#RowsetSchema'><z:row tSID='SolarWinds1' Name0='PC-SW-renamed'/></xml>");
            new ServiceTasksExecuter().ExecuteAll();
            Assert.Equal("PC-VAM,Mac-VAM,PC-SW-renamed,Mac-SolarWinds", Assets());
        }

        [Fact]
        public void SolarWindsWaitsForItsExporterAndImportsTheFileItLeaves()
        {
            string folder = Connector(Setting.SolarWindsIntegration, ImportManagerTool.ImportRuleID.SolarWindsWindowsComputerSysInfo, "SolarWinds", 2, 1, null);
            string exporter = Path.Combine(VIZORInstallation.ToolsFolder(), "DataExport", "Solarwinds");
            Directory.CreateDirectory(exporter);
            File.Move(Path.Combine(folder, "SolarWinds_1-100.range.xml"), Path.Combine(exporter, "export.xml"));
            // The script sleeps a second and then moves the file into the rule's folder; the
            // expected assets show that the run waits for it.
            File.WriteAllText(Path.Combine(exporter, "MqDataExporter.exe"), "#!/bin/sh\nsleep 1; mv \"" + exporter + "/export.xml\" \"" + folder + "/SolarWinds_1-100.range.xml\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + exporter + "/MqDataExporter.exe\"").WaitForExit();

            new ServiceTasksExecuter().ExecuteAll();

            Assert.Equal("PC-SolarWinds,Mac-SolarWinds", Assets());
        }

        [Fact]
        public void AnIntegrationWithNoIntervalDoesNotRun()
        {
            // With interval 0, nothing is imported, the file stays and LastRun remains NULL.
            string folder = Connector(Setting.SCCMIntegration, ImportManagerTool.ImportRuleID.SCCM_WinComputerSysInfo, "SCCM", 0, 1, null);

            new ServiceTasksExecuter().ExecuteAll();

            Assert.Equal("", Assets());
            Assert.True(File.Exists(Path.Combine(folder, "SCCM_1-100.range.xml")));
            Assert.Equal(DBNull.Value, LastRun(Setting.SCCMIntegration));
        }
    }
}
