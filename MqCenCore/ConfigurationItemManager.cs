using System;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// ConfigurationItemManager: the configuration items of the system (settings, connectors, internal tasks,
    /// import rules), records of the Settings project told apart by their ItemType and ItemID fields.
    /// </summary>
    public partial class ConfigurationItemManager
    {
        public enum Setting
        {
            SLA_EVALUATOR_FREQUENCY = 101,
            PopServiceInterval = 102,
            ClearCacheIfStale = 103,
            MailIntegrityInterval = 104,
            DefaultLanguageLCID = 105,
            AzureAuth = 107,
            SYS_GOOGLE_AUTHID = 108,
            SCCMIntegration = 201,
            SolarWindsIntegration = 202,
            VAMIntegration = 203,
            GoldenParachuteSyncInminutes = 301,
            SendEmailInMinutes = 302,
            SMTPServer = 303,           // host[:port] of the mail server through which the queued actions are sent
            WebAPIURL = 401
        }

        public enum ConfigurationItemType
        {
            Setting = 1,
            Connector = 2,
            InternalTask = 3,
            ImportRule = 4
        }

        public enum ScheduledTaskSubType
        {
            reconcileInstallations = 1
        }

        private readonly MqCensusSessionCore _session;

        public ConfigurationItemManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        private VNProject SettingsProject
        {
            get { return _session.Projects.Get(VNProject.ProjTemplate.Settings); }
        }

        /// <summary>The value of a setting; "" when it is not set</summary>
        public string GetSettingValue(Setting setting)
        {
            DtsRecord record = GetRecord(ConfigurationItemType.Setting, (int)setting);
            return record == null ? "" : MqCenUtils.IfNull(record.GetFieldValue(record.Project.Fields.GetField(ConfigurationItem.DtsFields.ItemValue)));
        }

        /// <summary>The configuration item of a type and ID; null when there is none</summary>
        public DtsRecord GetRecord(ConfigurationItemType type, int id)
        {
            VNProject project = SettingsProject;
            Field itemType = project.Fields.GetField(ConfigurationItem.DtsFields.ItemType);
            Field itemID = project.Fields.GetField(ConfigurationItem.DtsFields.ItemID);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("nID", itemType.Table);
            sql.AddEqualCondition(itemType.Name, (int)type);
            sql.AddEqualCondition(itemID.Name, id);
            int recordID = MqCenUtils.IfNullL(project.VNDataStores.Get((int)itemType.TableDSType).ExecuteScalar(sql));
            return recordID > 0 ? new DtsRecord(project, recordID) : null;
        }

        /// <summary>The schedule of an internal task (its Interval in minutes and LastRun); never due when the task is not defined</summary>
        public ScheduledTask GetInternalTask(ScheduledTaskSubType task)
        {
            DtsRecord record = GetRecord(ConfigurationItemType.InternalTask, (int)task);
            int interval = record == null ? 0 : MqCenUtils.IfNullL(record.GetFieldValue(record.Project.Fields.GetField(ConfigurationItem.DtsFields.Interval)));
            return new ScheduledTask(record, interval);
        }
    }

    /// <summary>
    /// ConfigurationItem: the fields of the configuration items.
    /// </summary>
    public partial class ConfigurationItem
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField ItemType = new DeclaredDtsField(0, "ItemType");
            public static readonly DeclaredDtsField ItemID = new DeclaredDtsField(0, "ItemID");
            public static readonly DeclaredDtsField ItemValue = new DeclaredDtsField(0, "ItemValue");
            public static readonly DeclaredDtsField Interval = new DeclaredDtsField(0, "Interval");
            public static readonly DeclaredDtsField LastRun = new DeclaredDtsField(0, "LastRun");
        }
    }

    /// <summary>
    /// ScheduledTask: runs a task when its interval (minutes) has passed since its last run, kept in the LastRun
    /// field of its configuration item.
    /// </summary>
    public partial class ScheduledTask
    {
        private readonly VNProject _settingsProject;
        private DtsRecord _record;
        private int _intervalMinutes;

        public ScheduledTask(VNProject settingsProject)
        {
            _settingsProject = settingsProject;
        }

        internal ScheduledTask(DtsRecord record, int intervalMinutes)
        {
            _record = record;
            _intervalMinutes = intervalMinutes;
        }

        /// <summary>Runs the task when the interval of the setting has passed, and keeps the time when it succeeds</summary>
        public void ExecuteIfTime(ConfigurationItemManager.Setting intervalSetting, Func<MqCensusSessionCore, bool> task)
        {
            try
            {
                ConfigurationItemManager settings = _settingsProject.Session.Settings;
                _record = settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.Setting, (int)intervalSetting);
                _intervalMinutes = MqCenUtils.IfNullL(settings.GetSettingValue(intervalSetting));
                if (IsTimeToRun() && task(_settingsProject.Session))
                    SetLastRun();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public bool IsTimeToRun()
        {
            if (_record == null || _intervalMinutes <= 0)
                return false;
            return IsTimeToRun(MqCenUtils.IfNullDate(_record.GetFieldValue(_record.Project.Fields.GetField(ConfigurationItem.DtsFields.LastRun))), _intervalMinutes);
        }

        public void SetLastRun()
        {
            SetLastRun(_record);
        }

        public static bool IsTimeToRun(DateTime lastRun, int intervalMinutes)
        {
            return lastRun == DateTime.MinValue || (DateTime.Now - lastRun).TotalMinutes > intervalMinutes;
        }

        public static void SetLastRun(DtsRecord record)
        {
            FieldValueCollection values = record.GetNewFieldValues();
            values.Add(record.Project.Fields.GetField(ConfigurationItem.DtsFields.LastRun), DateTime.Now);
            record.Update(values);
        }
    }
}
