/*
 * A project is built from a tblProjects row, and its data stores and fields load on the first use
 * of VNDataStores or Fields through Open. Because Open loads only while _dataStores is null,
 * Refresh clears it to force a reload. MainField, MainTable and MainDataStore all derive from the
 * lowest-ID main-table field.
 */
using System;
using System.Data;
using System.Linq;
using CyneZo;
using MqCenX20;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// VNProject: a project of the session (tblProjects), with its data stores, its fields (tblDtsFields of its
    /// definitions store) and its records (the table of its main-table fields).
    /// </summary>
    public partial class VNProject
    {
        public enum ProjTemplate
        {
            ptInventory = 1,
            Licensing = 2,
            Settings = 3,
            /// <summary>
            /// ConfigurationItem has the same value as Settings (3), so the two compare equal.
            /// </summary>
            ConfigurationItem = Settings,
            vnrpATADataImportSettings2 = 4,
            Customers = 5,
            Users = 6
        }

        public enum ProjectFeature
        {
            SLA = 1,
            MailIntegration = 2
        }

        private VNDataStoreCollection _dataStores;
        private FieldCollection _fields;
        private CMqProject _mqProject;

        internal VNProject(MqCensusSessionCore session, DataRow row)
        {
            Session = session;
            ID = MqCenUtils.IfNullL(row["nID"]);
            Name = MqCenUtils.IfNull(row["tName"]);
            // The stored number is cast without a check, so a value outside the enum still becomes
            // a ProjTemplate.
            TemplateID = (ProjTemplate)MqCenUtils.IfNullL(row["nTemplateID"]);
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public ProjTemplate TemplateID { get; private set; }
        public MqCensusSessionCore Session { get; private set; }

        /// <summary>Loads the project's data stores and fields</summary>
        public void Open()
        {
            // A null _dataStores marks "not loaded", and the fields are loaded only together with
            // it.
            if (_dataStores == null)
            {
                _dataStores = Session.GetDataStores(ID);
                _fields = new FieldCollection(_dataStores, Field.TBL_DTS_FIELDS);
            }
        }

        public void Close()
        {
        }

        public bool SupportsFeature(ProjectFeature feature)
        {
            // True when tblProjectFeatures has at least one row for this project and feature; it
            // is queried on every call.
            return MqCenUtils.IfNullL(Session.SystemDataStore.ExecuteScalar("SELECT COUNT(*) FROM [tblProjectFeatures] WHERE [nProjectID] = " + ID + " AND [nFeatureID] = " + (int)feature)) > 0;
        }

        public VNDataStoreCollection VNDataStores
        {
            get { Open(); return _dataStores; }
        }

        public FieldCollection Fields
        {
            get { Open(); return _fields; }
        }

        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            return VNDataStores.Get((int)type);
        }

        public CMqProject MqProject
        {
            // Created on first use and reused after that.
            get { return _mqProject ?? (_mqProject = new CMqProject(this)); }
        }

        /// <summary>The field that holds the records of the project: the first one of its main table</summary>
        internal Field MainField
        {
            // Picks the lowest ID among the main-table fields, or null when there are none;
            // MainTable and MainDataStore then throw NullReferenceException.
            get { return Fields.FindAll(f => f.RelationshipType == TableRelationshipType.RelationshipTypeMainTable).OrderBy(f => f.ID).FirstOrDefault(); }
        }

        internal string MainTable
        {
            get { return MainField.Table; }
        }

        internal VNDataStore MainDataStore
        {
            get { return VNDataStores.Get((int)MainField.TableDSType); }
        }
    }
}
