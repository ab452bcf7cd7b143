/*
 * Finds and schedules import rules kept as configuration items of the Settings project, and
 * imports data files by the rules of the import settings project. Load selects the nID of each
 * configuration item whose ItemType is ImportRule and whose EntityType and SourceSystem match, in
 * nID order, and builds one rule object per ID. ImportManagerTool.Import opens a trusted service
 * session, reads one rule definition and its column mapping, and then imports each XML file of the
 * rule's folder, oldest first, into the rule's project. It moves each imported file aside and
 * closes the session on every path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// ImportRule: an import of an outside system, a configuration item (ItemType ImportRule) of the Settings project.
    /// </summary>
    public partial class ImportRule : DtsRecord
    {
        public enum ImportEntityType
        {
            UserEntity = 1,
            /// <summary>
            /// User is another name for UserEntity, so both stand for the stored EntityType 1;
            /// GSuite likewise shares Google's 2.
            /// </summary>
            User = UserEntity,
            ConfigItem = 2,
            Device = 3
        }

        public enum SourceSystemType
        {
            MicrosoftAzure = 1,
            Google = 2,
            GSuite = Google,
            GoogleTokenConfig = 3,
            PowerSchool = 4
        }

        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField EntityType = new DeclaredDtsField(0, "EntityType");
            public static readonly DeclaredDtsField SourceSystem = new DeclaredDtsField(0, "SourceSystem");
            public static readonly DeclaredDtsField Enabled = new DeclaredDtsField(0, "Enabled");
        }

        public ImportRule(VNProject project, int id) : base(project, id)
        {
        }

        public bool Enabled
        {
            // Read from the record on every access, not kept.
            get { return MqCenUtils.IfNullBoolean(GetFieldValue(Project.Fields.GetField(DtsFields.Enabled))); }
        }

        /// <summary>The schedule of the rule: its Interval (hours) since its LastRun</summary>
        public ScheduledTask GetScheduledTask()
        {
            // Interval is stored in hours while ScheduledTask counts minutes, so an Interval of 4
            // gives 240. An interval of 0 or less is never due, because IsTimeToRun needs a
            // positive interval.
            return new ScheduledTask(this, 60 * MqCenUtils.IfNullL(GetFieldValue(Project.Fields.GetField(ConfigurationItem.DtsFields.Interval))));
        }
    }

    /// <summary>
    /// ImportRuleCollection: the import rules of an entity and a source system.
    /// </summary>
    public partial class ImportRuleCollection
    {
        public ImportRuleCollection() { }

        public static List<T> Load<T>(ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session) where T : ImportRule
        {
            VNProject project = session.Projects.Get(VNProject.ProjTemplate.Settings);
            Field itemType = project.Fields.GetField(ConfigurationItem.DtsFields.ItemType);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("nID", itemType.Table);
            sql.AddEqualCondition(itemType.Name, (int)ConfigurationItemManager.ConfigurationItemType.ImportRule);
            sql.AddEqualCondition(project.Fields.GetField(ImportRule.DtsFields.EntityType).Name, (int)entity);
            sql.AddEqualCondition(project.Fields.GetField(ImportRule.DtsFields.SourceSystem).Name, (int)source);
            sql.Sort("nID");
            // A null ID list is treated as no matches, so the result is an empty list.
            int[] ids = project.VNDataStores.Get((int)itemType.TableDSType).Execute_GetIDs(sql) ?? new int[0];
            // Each T is built by reflection from (project, id), so T needs a public constructor of
            // that shape, as ImportRule has; without one, CreateInstance throws.
            return ids.Select(id => (T)Activator.CreateInstance(typeof(T), project, id)).ToList();
        }

        /// <summary>The first import rule of the entity and source; null when there is none</summary>
        public static T GetFirst<T>(ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session) where T : ImportRule
        {
            // Load sorts by nID, so this is the matching rule with the lowest ID.
            return Load<T>(entity, source, session).FirstOrDefault();
        }
    }

    /// <summary>
    /// ImportManagerTool: imports the data files that an exporter left in the folder of an import rule
    /// (tblImp_Rules of the import settings project) into records of the rule's project, by the rule's mapping
    /// of file columns to fields (tblImp_Mapping). A row whose key value is found updates that record; another
    /// row adds one. Imported files move to the folder Imported.
    /// </summary>
    public partial class ImportManagerTool
    {
        public enum ImportRuleID
        {
            SCCM_WinComputerSysInfo = 1,
            SCCM_WinProcessors = 2,
            SCCM_WinPrinters = 3,
            SCCM_WinUSBDevices = 4,
            SCCM_WinGraphics = 5,
            SCCM_WinMonitors = 6,
            SCCM_WinApps = 7,
            GoogleChromebooks = 8,
            SolarWindsWindowsComputerSysInfo = 9,
            SolarWindsMacOSComputerSysInfo = 10,
            VAMWindowsComputerSysInfo = 11,
            VAMInstallations = 12,
            VAMMacOSApps = 13,
            VAMMacOSComputerSysInfo = 14,
            VAM_Apps = 15
        }

        private const string DIR_IMPORTED = "Imported";

        public void Import(ImportRuleID ruleID)
        {
            // A new session is made for each import and closed in finally, also after the early
            // return for a missing rule and after an error.
            MqCensusSessionCore session = new MqCensusSessionCore();
            try
            {
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, ""))
                {
                    VNDataStore rules = session.Projects.Get(VNProject.ProjTemplate.vnrpATADataImportSettings2).DataStore(VNDataStore.DataStoreType.AccessDB);
                    // The enum's number is the nID of tblImp_Rules; a value with no row only logs
                    // a warning.
                    DataTable rule = rules.ExecuteQuery("SELECT * FROM [tblImp_Rules] WHERE [nID] = " + (int)ruleID).Tables[0];
                    if (rule.Rows.Count == 0)
                    {
                        MqEventLog.LogWarning("ImportManagerTool.Import, No import rule " + ruleID);
                        return;
                    }
                    DataRow definition = rule.Rows[0];
                    VNProject project = session.OpenProject((VNProject.ProjTemplate)MqCenUtils.IfNullL(definition["nTemplateID"]));
                    DataTable mapping = rules.ExecuteQuery("SELECT * FROM [tblImp_Mapping] WHERE [nRuleID] = " + (int)ruleID).Tables[0];
                    // tFolder is relative to Server\Import; when that folder does not exist,
                    // nothing is imported and no error is raised.
                    string folder = Path.Combine(VIZORInstallation.ServerFolder(), "Import", MqCenUtils.IfNull(definition["tFolder"]));
                    if (Directory.Exists(folder))
                    {
                        // Files go in order of last write time, so the oldest export is applied
                        // first and a later file's values win for the same key.
                        foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(f => File.GetLastWriteTime(f)))
                        {
                            ImportFile(project, definition, mapping, file);
                            Directory.CreateDirectory(Path.Combine(folder, DIR_IMPORTED));
                            // The copy overwrites a file of the same name already in Imported. An
                            // exception in ImportFile skips this move and ends the loop, so that
                            // file and the later ones stay for the next run.
                            File.Copy(file, Path.Combine(folder, DIR_IMPORTED, Path.GetFileName(file)), true);
                            File.Delete(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            finally
            {
                session.CloseSession();
            }
        }

        private void ImportFile(VNProject project, DataRow definition, DataTable mapping, string file)
        {
            // When the file yields no data set, nothing is taken from it, though Import still
            // moves it to Imported.
            DataSet data = XML.XMLADOFileToDataSet(file);
            if (data == null)
                return;
            string keyColumn = MqCenUtils.IfNull(definition["tKeyColumn"]);
            // nKeyFieldID names the project field that is matched against the file's column
            // tKeyColumn.
            Field keyField = project.Fields.GetField(MqCenUtils.IfNullL(definition["nKeyFieldID"]));
            int added = 0, updated = 0;
            foreach (DataRow row in data.Tables[0].Rows)
            {
                // Each row's record string starts with the key field, then adds one pair for each
                // mapped column the file has. Mapped columns missing from the file are left out,
                // not blanked. Key field 12 with value A1 and mapped field 30 with value X give
                // 12=A1;30=X, with the values encoded.
                List<string> values = new List<string> { keyField.ID + "=" + VNString.PropStringEncode(MqCenUtils.IfNull(row[keyColumn])) };
                foreach (DataRow map in mapping.Rows)
                {
                    string column = MqCenUtils.IfNull(map["tExternalFieldName"]);
                    if (data.Tables[0].Columns.Contains(column))
                        values.Add(MqCenUtils.IfNull(map["nFieldID"]) + "=" + VNString.PropStringEncode(MqCenUtils.IfNull(row[column])));
                }
                string info = string.Join(";", values);
                bool urlDecode = true;
                int found;
                // Single quotes in the key value are doubled for use in a quoted SQL value; found
                // receives the matching record's ID.
                bool exists = new DBTable(project.MainDataStore, project.MainTable).RecordExists(keyField.Name, MqCenUtils.IfNull(row[keyColumn]).Replace("'", "''"), out found);
                // A row whose update or add fails is counted in neither total, and a row whose key
                // exists is never added as a second record.
                if (exists && project.MqProject.Record.Update(ref info, ref found, ref urlDecode))
                    updated++;
                else if (!exists && project.MqProject.Record.Add(ref info, ref urlDecode) > 0)
                    added++;
            }
            MqEventLog.LogInformation("ImportManagerTool.Import, " + file + ": " + added + " records added, " + updated + " updated in " + project.Name, MqEventLog.EventLogLevel.VNIntegration);
        }
    }
}
