using System;
using System.Collections.Generic;
using System.Data;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// AssetMaintenance: the maintenance of the assets of the Inventory project that the integration service runs
    /// every minute: the cost of an asset from its asset type, and its last audit date from its last discovery.
    /// </summary>
    public partial class AssetMaintenance
    {
        private static readonly DeclaredDtsField AssetType = new DeclaredDtsField(0, "Asset_Type");
        private static readonly DeclaredDtsField Cost = new DeclaredDtsField(0, "Cost");
        private static readonly DeclaredDtsField LastDiscovery = new DeclaredDtsField(0, "LastDiscovery");
        private static readonly DeclaredDtsField LastAudit = new DeclaredDtsField(0, "LastAudit");

        // The column of the asset types (the choice table of the field Asset_Type) that holds a type's cost
        private const string FLD_TYPE_COST = "Cost";

        private readonly VNProject _inventory;

        public AssetMaintenance(MqCensusSessionCore session)
        {
            _inventory = session.OpenProject(VNProject.ProjTemplate.ptInventory);
        }

        /// <summary>Gives each asset that has an asset type and no cost the cost of its type</summary>
        public void SetAssetTypeCost()
        {
            Field type = _inventory.Fields.GetField(AssetType);
            Field cost = _inventory.Fields.GetField(Cost);

            Dictionary<int, object> typeCosts = new Dictionary<int, object>();
            SQLStatementBuilder types = new SQLStatementBuilder();
            types.Select(new[] { type.ChoiceTable_IDField, FLD_TYPE_COST }, type.ChoiceTable);
            types.AddCondition_IsNotNull(FLD_TYPE_COST);
            foreach (DataRow row in MaintenanceQuery.Rows(_inventory.DataStore(type.ChoiceTable_DSType), types))
                typeCosts[MqCenUtils.IfNullL(row[0])] = row[1];

            SQLStatementBuilder assets = new SQLStatementBuilder();
            assets.Select(new[] { "nID", type.Name }, type.Table);
            assets.AddCondition_IsNotNull(type.Name);
            assets.AddCondition_IsNull(cost.Name);
            int updated = 0;
            foreach (DataRow row in MaintenanceQuery.Rows(_inventory.DataStore(type.TableDSType), assets))
            {
                object typeCost;
                if (typeCosts.TryGetValue(MqCenUtils.IfNullL(row[1]), out typeCost) && Update(MqCenUtils.IfNullL(row[0]), cost, MqCenUtils.IfNullCurrency(typeCost)))
                    updated++;
            }
            MqEventLog.LogInformation("AssetMaintenance.SetAssetTypeCost, " + updated + " assets given the cost of their type", MqEventLog.EventLogLevel.VNIntegration);
        }

        /// <summary>Sets the last audit date of each asset discovered since its last audit (or never audited) to its last discovery date</summary>
        public void AutoSetLastAudit()
        {
            Field discovery = _inventory.Fields.GetField(LastDiscovery);
            Field audit = _inventory.Fields.GetField(LastAudit);

            SQLStatementBuilder assets = new SQLStatementBuilder();
            assets.Select(new[] { "nID", discovery.Name }, discovery.Table);
            assets.AddCondition_IsNotNull(discovery.Name);
            assets.AndToAllWhere(MqCenUtils.BracketString(audit.Name) + " IS NULL OR " + MqCenUtils.BracketString(audit.Name) + " < " + MqCenUtils.BracketString(discovery.Name));
            int updated = 0;
            foreach (DataRow row in MaintenanceQuery.Rows(_inventory.DataStore(discovery.TableDSType), assets))
            {
                if (Update(MqCenUtils.IfNullL(row[0]), audit, MqCenUtils.IfNullDate(row[1])))
                    updated++;
            }
            MqEventLog.LogInformation("AssetMaintenance.AutoSetLastAudit, " + updated + " assets given their last discovery as last audit", MqEventLog.EventLogLevel.VNIntegration);
        }

        private bool Update(int assetID, Field field, object value)
        {
            DtsRecord asset = new DtsRecord(_inventory, assetID);
            FieldValueCollection values = asset.GetNewFieldValues();
            values.Add(field, value);
            return asset.Update(values);
        }
    }
}
