using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// MqSLACol: the SLAs of a project (tblSLAs of the project's database), by ID.
    /// </summary>
    public class MqSLACol
    {
        private readonly VNProject _project;
        private readonly SortedDictionary<int, MqSLA> _slas = new SortedDictionary<int, MqSLA>();

        public MqSLACol(MqCensusSessionCore session, VNProject project)
        {
            _project = project;
        }

        public void Load()
        {
            _slas.Clear();
            // Clears first so a reload drops SLAs deleted from tblSLAs. With duplicate nIDs the
            // last row read wins.
            foreach (DataRow row in _project.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteQuery("SELECT * FROM [tblSLAs]").Tables[0].Rows)
                _slas[MqCenUtils.IfNullL(row["nID"])] = new MqSLA(row);
        }

        /// <summary>The IDs of the SLAs, an array of Int32</summary>
        public object Keys()
        {
            // Ascending, since the dictionary is sorted by ID.
            return _slas.Keys.ToArray();
        }

        public MqSLA Get(int key)
        {
            MqSLA sla;
            // Null for an ID that Load didn't find.
            return _slas.TryGetValue(key, out sla) ? sla : null;
        }
    }

    /// <summary>
    /// MqSLA: a service level of a project's records, met by a record until its target: TargetMinutes after the date
    /// in the record's field DateFieldID. Past the target, each escalation level of the SLA (tblSLALevels, nMinutes past
    /// the target) escalates the record once: it pushes the level's mail onto the project's actions queue (tblActions)
    /// and keeps the escalation (tblSLAEscalations).
    /// </summary>
    public class MqSLA
    {
        private readonly int _id;
        private readonly int _dateFieldID;
        private readonly int _targetMinutes;
        private readonly bool _active;
        private IMqServiceThread _engine;

        internal MqSLA(DataRow row)
        {
            _id = MqCenUtils.IfNullL(row["nID"]);
            Name = MqCenUtils.IfNull(row["tName"]);
            _dateFieldID = MqCenUtils.IfNullL(row["nDateFieldID"]);
            _targetMinutes = MqCenUtils.IfNullL(row["nTargetMinutes"]);
            _active = MqCenUtils.IfNullBoolean(row["bActive"]);
        }

        public string Name { get; private set; }

        /// <summary>The engine evaluating the SLA: the escalation stops when the engine stops</summary>
        public void SetEvaluatorEngine(IMqServiceThread engine)
        {
            _engine = engine;
        }

        public bool IsActive()
        {
            return _active;
        }

        public void DoEscalation(MqCensusSessionCore session, VNProject project)
        {
            VNDataStore store = project.DataStore(VNDataStore.DataStoreType.cenDat);
            Field date = project.Fields.GetField(_dateFieldID);
            // Levels run in ascending nMinutes order, so within one run a record gets its earlier
            // levels before its later ones.
            foreach (DataRow level in store.ExecuteQuery("SELECT * FROM [tblSLALevels] WHERE [nSLAID] = " + _id + " ORDER BY [nMinutes]").Tables[0].Rows)
            {
                int levelID = MqCenUtils.IfNullL(level["nID"]);
                // The records this level already escalated are skipped below, so each record
                // escalates at most once per level while its tblSLAEscalations row is kept.
                HashSet<int> escalated = new HashSet<int>(store.ExecuteQuery("SELECT [nRecordID] FROM [tblSLAEscalations] WHERE [nLevelID] = " + levelID).Tables[0].Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNullL(r[0])));
                SQLStatementBuilder late = new SQLStatementBuilder();
                late.Select("nID", date.Table);
                // A record is late for this level when its date is at or before now minus target
                // plus level minutes. With a target of 120 and a level of 30, that means dated 150
                // minutes ago or earlier.
                late.AddLTECondition(date.Name, DateTime.Now.AddMinutes(-_targetMinutes - MqCenUtils.IfNullL(level["nMinutes"])));
                late.Sort("nID");
                // A null result counts as no late records.
                foreach (int recordID in (project.VNDataStores.Get((int)date.TableDSType).Execute_GetIDs(late) ?? new int[0]).Where(id => !escalated.Contains(id)))
                {
                    // Checked before each record, so the escalations written so far stay. The
                    // return also skips the remaining levels. With no engine set, the loop never
                    // stops early.
                    if (_engine != null && !_engine.Running)
                        return;
                    // One timestamp serves as both the action's due time and the escalation's
                    // time.
                    string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    SQLStatementBuilder action = new SQLStatementBuilder();
                    action.Start_Insert("tblActions");
                    // The ID is one past the highest nID, read again for each action, so the
                    // actions of this loop don't repeat an earlier one's ID.
                    action.AddInsertField("nID", new DBTable(store, "tblActions").GetMax("nID", "") + 1);
                    // Single quotes are doubled, as in an SQL string literal.
                    action.AddInsertField("tFrom", MqCenUtils.IfNull(level["tFrom"]).Replace("'", "''"));
                    action.AddInsertField("tTo", MqCenUtils.IfNull(level["tTo"]).Replace("'", "''"));
                    // The record ID goes into the subject, so the mails of one level differ, e.g.
                    // "Late (record 42)".
                    action.AddInsertField("tSubject", (MqCenUtils.IfNull(level["tSubject"]) + " (record " + recordID + ")").Replace("'", "''"));
                    action.AddInsertField("tBody", MqCenUtils.IfNull(level["tBody"]).Replace("'", "''"));
                    action.AddInsertField("dDue", now);
                    action.FinishInsert();
                    store.ExecuteNonQuery(action);
                    // Written only after the action is queued. If the action insert throws, the
                    // record is taken up again on the next run.
                    store.ExecuteNonQuery("INSERT INTO [tblSLAEscalations] VALUES (" + levelID + ", " + recordID + ", '" + now + "')");
                    MqEventLog.LogInformation("MqSLA.DoEscalation, SLA " + Name + " of project " + project.Name + ": record " + recordID + " escalated (level " + levelID + ")", MqEventLog.EventLogLevel.Informational);
                }
            }
        }
    }
}
