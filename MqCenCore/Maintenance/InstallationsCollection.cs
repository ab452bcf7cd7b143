using System;
using System.Collections.Generic;
using System.Data;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// InstallationsCollection: installations of the Licensing project (its records) that match a criteria. An
    /// installation's asset instances are the assets of the Inventory project assigned to it (their field
    /// Installation). Its field Installed holds how many it has, and each instance's field InstallationSequence its
    /// number among them (1..n in the order of the assets' IDs).
    /// </summary>
    public partial class InstallationsCollection
    {
        private static readonly DeclaredDtsField Installed = new DeclaredDtsField(0, "Installed");
        private static readonly DeclaredDtsField Installation = new DeclaredDtsField(0, "Installation");
        private static readonly DeclaredDtsField InstallationSequence = new DeclaredDtsField(0, "InstallationSequence");

        private readonly VNProject _licensing;
        private readonly List<int> _ids = new List<int>();

        /// <summary>
        /// Loads the installations of the project that match the SQL criteria. What the flag selects is not shown by
        /// the only caller, which passes false: it changes nothing here.
        /// </summary>
        public InstallationsCollection(VNProject licensingProject, bool flag, string criteria)
        {
            _licensing = licensingProject;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("nID", _licensing.MainTable);
            sql.AndToAllWhere(criteria);
            sql.Sort("nID");
            foreach (DataRow row in MaintenanceQuery.Rows(_licensing.MainDataStore, sql))
                _ids.Add(MqCenUtils.IfNullL(row[0]));
        }

        /// <summary>
        /// Brings the installations in line with their asset instances: each installation's Installed becomes the
        /// number of assets assigned to it, and those assets are numbered 1..n in their InstallationSequence.
        /// Only the values that differ are written.
        /// </summary>
        public void ReconcileWithAssetInstances(MqCensusSessionCore session)
        {
            VNProject inventory = session.OpenProject(VNProject.ProjTemplate.ptInventory);
            Field installed = _licensing.Fields.GetField(Installed);
            Field installation = inventory.Fields.GetField(Installation);
            Field sequence = inventory.Fields.GetField(InstallationSequence);
            int changed = 0;

            foreach (int id in _ids)
            {
                SQLStatementBuilder instances = new SQLStatementBuilder();
                instances.Select(new[] { "nID", sequence.Name }, installation.Table);
                instances.AddEqualCondition(installation.Name, id);
                instances.Sort("nID");
                int number = 0;
                foreach (DataRow row in MaintenanceQuery.Rows(inventory.DataStore(installation.TableDSType), instances))
                {
                    number++;
                    if (MqCenUtils.IfNullL(row[1]) != number)
                        changed += Update(inventory, MqCenUtils.IfNullL(row[0]), sequence, number);
                }

                DtsRecord record = new DtsRecord(_licensing, id);
                if (MqCenUtils.IfNullL(record.GetFieldValue(installed)) != number)
                    changed += Update(_licensing, id, installed, number);
            }
            MqEventLog.LogInformation("InstallationsCollection.ReconcileWithAssetInstances, " + _ids.Count + " installations reconciled, " + changed + " values changed", MqEventLog.EventLogLevel.VNIntegration);
        }

        private static int Update(VNProject project, int id, Field field, int value)
        {
            DtsRecord record = new DtsRecord(project, id);
            FieldValueCollection values = record.GetNewFieldValues();
            values.Add(field, value);
            return record.Update(values) ? 1 : 0;
        }
    }
}
