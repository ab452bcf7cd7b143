using System;
using System.Data;
using System.IO;
using System.Reflection;
using MqUtilsNET;
using CyneZo;

namespace VNExtConnector
{
    /// <summary>
    /// One export run. Settings, datastore and rule files are read from the executable's folder,
    /// and each rule writes into Output.
    /// </summary>
    class ESA
    {
        public const string FILE_EXPORT_SETTINGS = "MqExportSettings.xml";
        const string FILE_DATASTORES = "MqExportDS.xml";
        const string DIR_OUTPUT = "Output";
        XMLSettingsFile _settingsFile;

        public void QueryAndTransfer()
        {
            try
            {
                string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                MqEventLog.LogInformation("ESA.QueryAndTransfer, Starting connector of external source in path: " + appPath, MqEventLog.EventLogLevel.General);
                Profiler profiler = new Profiler(true);

                string dirOutput = Path.Combine(appPath, DIR_OUTPUT);
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(dirOutput);
                _settingsFile = new XMLSettingsFile(Path.Combine(appPath, FILE_EXPORT_SETTINGS));
                ExtSystemFileTx tx = new ExtSystemFileTx(_settingsFile, dirOutput);
                DataSet sysDS = XML.XMLADOFileToDataSet(Path.Combine(appPath, FILE_DATASTORES), XML.Encoding.Unicode);
                if (sysDS != null && sysDS.Tables.Count > 0)
                {
                    // Only the first row of the first table is used as the source datastore. With
                    // no rows, dsSource stays null and no rules are loaded.
                    VNDataStore dsSource = sysDS.Tables[0].Rows.Count > 0 ? new VNDataStore(sysDS.Tables[0].Rows[0]) : null;
                    DataTable rules = dsSource == null ? null : ExtSystemQueryRule.GetFromFile(appPath, dsSource);

                    if (rules != null && sysDS != null && sysDS.Tables.Count > 0)
                    {
                        // Clears the previous run's xml files from LastTx before any transfer of
                        // this run.
                        tx.Prepare();
                        string log;
                        foreach (DataRow ruleRow in rules.Rows)
                        {
                            ExtSystemQueryRule queryRule = new ExtSystemQueryRule(_settingsFile);
                            // Load always returns true, so every rule row is exported.
                            if (queryRule.Load(ruleRow))
                            {
                                string exportPath = Path.Combine(dirOutput, queryRule.OutputBaseFile);
                                profiler.Start("VNExtConnector ESA Query::" + queryRule.OutputBaseFile);
                                MqEventLog.LogInformation("ESA.QueryAndTransfer, Querying external source " + dsSource.DatabaseFullName + " and generating files for: " + queryRule.OutputBaseFile, MqEventLog.EventLogLevel.General);
                                ESA_EntGrpQuery_DiffPerEntity_VarFiles exporter = new ESA_EntGrpQuery_DiffPerEntity_VarFiles(dirOutput, _settingsFile);
                                // The exporter logs its own exceptions, so one failing rule does
                                // not stop the others.
                                exporter.QueryAndTransfer(queryRule, dsSource, tx, out log);
                                profiler.Message(log);
                                profiler.Stop();
                            }
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("No query export rules to load, or no target datastore in: MqExportDS.xml");
                    }
                }
                profiler.Finish();
            }
            catch (Exception ex)
            {
                // An exception here ends the remaining rules. It is logged and not rethrown.
                MqEventLog.LogError(ex);
            }
        }
    }
}
