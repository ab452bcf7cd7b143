/*
 * Describes one choice list: the source table that holds its values, the datastore it lives in,
 * and how to read and add values there. The Field-based constructor finds a definition row in
 * tblDtsFieldValueTables by source table name and datastore type and hands it through
 * LoadFromDataRow to Load. Load resets the field names and filter settings and, unless a lookup
 * collection was passed in, builds and loads one for GetID. Value checks, name lookups and inserts
 * go through DBTable against ChoicesDataStore, so that store must be set first, by a constructor
 * or CreateInDB. RegisterInDB writes the definition row and CreateInDB creates the physical table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqDBTools404;
using System.Runtime.InteropServices;
using MqUtilsNET;

namespace CyneZo
{
    /// <summary>
    /// Helper methods for working with DTS choice fields.
    /// </summary>
    public class ChoiceTable
    {
        /// <summary>
        /// Lookup collection that GetID searches. It either comes from the object-taking
        /// constructor or is built by Load, and Load leaves one that already exists untouched.
        /// </summary>
        CMqLookupValCol m_oMqLookupValueCol;
        /// <summary>
        /// Sentinel ID that tells AddChoiceToDB to reuse an existing row with the same name, or
        /// else to assign the current maximum nID plus one.
        /// </summary>
        public const int Take_Next_ID = -5554;
        /// <summary>
        /// Value placed in the out parameter of the condition-based DBTable.RecordExists when no
        /// row with a nonzero nID matches.
        /// </summary>
        public static readonly int ID_NotFound = -5555;

        /// <summary>
        /// These are column names of the definition table. FLD_ID and FLD_NAME are also the key and
        /// name columns of each source table, as used by ValueExists, GetName and AddChoiceToDB.
        /// </summary>
        private const string TBL_DTS_FIELD_VALUE_TABLES = "tblDtsFieldValueTables";
        private const string FLD_SRC_TBL_NAME = "tSourceTableName";
        private const string FLD_DS_TYPE = "nDSType";
        private const string FLD_ID = "nID";
        private const string FLD_NAME = "tName";
        private const string FLD_CAPTION = "tCaption";
        private const string FLD_CUSTOM_ORDER = "fChoiceOrder";
        private const string FLD_EDITABLE = "fEditable";
        private const string FLD_FILTER_CONTEXT = "fFilterContext";
        private const string FLD_FILTER_PROJECT = "nFilterProject";

        /// <summary>
        /// Every value read or write goes through this datastore. CreateInDB replaces it with
        /// whatever store it is given, even null.
        /// </summary>
        public VNDataStore ChoicesDataStore;

        #region Members

        public string Name { get; set; }
        public string Caption { get; set; }
        public int ID { get; set; }
        public bool CustomOrder { get; set; }
        public bool Editable { get; set; }
        public string SourceTableName { get; set; }
        public VNDataStore.DataStoreType DSType { get; set; }
        /// <summary>
        /// Load resets these to nID, tName and an empty string. The Field-based constructor may
        /// then replace each with the field's own non-empty setting.
        /// </summary>
        public string IDField { get; set; }
        public string NameField { get; set; }
        public string Where { get; set; }

        private bool _filterContext;
        public bool FilterContext
        {
            get { return _filterContext; }
            set { _filterContext = value; }
        }

        private int _filterProject;
        public int FilterProject
        {
            get { return _filterProject; }
            set { _filterProject = value; }
        }
        #endregion

        #region Constructors

        public ChoiceTable() { }

        /// <summary>
        /// The cast throws if the object is not a CMqLookupValCol. Load is not called and no
        /// datastore is set, so ChoicesDataStore stays null until it is assigned or CreateInDB
        /// runs.
        /// </summary>
        public ChoiceTable(object oMqLookupValueCol)
        {
            m_oMqLookupValueCol = (CMqLookupValCol)oMqLookupValueCol;
        }

        /// <summary>
        /// Uses the given name as the source table without reading a definition row, with the
        /// filter context off and the filter project at -1. Errors are logged, which can leave the
        /// object only partly set.
        /// </summary>
        public ChoiceTable(string tableName, VNDataStore.DataStoreType dsType, VNDataStoreCollection dsColl)
        {
            try
            {
                ChoicesDataStore = dsColl.Get((int)dsType);
                Load(tableName, dsType, false, -1, dsColl);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Constructs a new Choice Table object from its definition in the datastore or from
        /// error datastore if not found.
        /// </summary>
        public ChoiceTable(Field fld, VNDataStoreCollection dsColl)
        {
            try
            {

                // The field's datastore type chooses the store that is queried first and that
                // later serves all value reads and writes.
                ChoicesDataStore = dsColl.Get((int)fld.ChoiceTable_DSType);

                DataSet rowData;
                SQLStatementBuilder sqlSelect = new SQLStatementBuilder();
                sqlSelect.SelectAll(TBL_DTS_FIELD_VALUE_TABLES);
                sqlSelect.AddEqualCondition(FLD_SRC_TBL_NAME, fld.ChoiceTable);
                sqlSelect.AddEqualCondition(FLD_DS_TYPE, (int)fld.ChoiceTable_DSType);

                // Only the first matching row is used, so a second definition with the same name
                // and type pair is ignored.
                rowData = ChoicesDataStore.ExecuteQuery(sqlSelect);
                if (rowData.Tables[0].Rows.Count > 0)
                {
                    LoadFromDataRow(rowData.Tables[0].Rows[0], dsColl);
                }
                else
                {
                    //choices not defined - try to get it from error datastore.
                    rowData = dsColl.Get((int)VNDataStore.DataStoreType.DTERR).ExecuteQuery(sqlSelect);
                    // The same query is repeated against the DTERR datastore. Load does not change
                    // ChoicesDataStore, so values are still read from the field's own store even
                    // when the definition came from DTERR.
                    if (rowData.Tables[0].Rows.Count > 0)
                    {
                        LoadFromDataRow(rowData.Tables[0].Rows[0], dsColl);
                    }
                    else
                    {
                        // With no row in either store Load never runs, so no lookup collection is
                        // built and GetID returns 0.
                        MqEventLog.LogWarning("ChoiceTable not loaded with SQL " + sqlSelect + " in "
                                              + ChoicesDataStore.DatabaseName + " or " + dsColl.Get((int)VNDataStore.DataStoreType.DTERR).DatabaseName);
                    }
                }

                //if source table defined in choice definition, then use it - otherwise use values from field definition
                if (SourceTableName != "")
                {
                    // Each field setting replaces the default only when it is non-empty. For
                    // example, after a definition loads, a field with ChoiceTable_IDField "nCode"
                    // and an empty name field ends with IDField "nCode" and NameField "tName".
                    if (fld.ChoiceTable_IDField != "")
                    {
                        IDField = fld.ChoiceTable_IDField;
                    }

                    if (fld.ChoiceTable_NameField != "")
                    {
                        NameField = fld.ChoiceTable_NameField;
                    }

                    if (fld.ChoiceTable_Where != "")
                    {
                        Where = fld.ChoiceTable_Where;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Loads the choice table definition from a data row.
        /// </summary>
        internal void LoadFromDataRow(DataRow row, VNDataStoreCollection dsColl)
        {
            // The source name and datastore type go through null-handling helpers and the filter
            // flags through VNDataRow getters before Load runs. Errors are logged and not thrown,
            // so a bad row leaves the table unloaded.
            try
            {

                Load(MqCenUtils.IfNull(row[FLD_SRC_TBL_NAME]), (VNDataStore.DataStoreType)MqCenUtils.IfNullL(row[FLD_DS_TYPE]),
                     VNDataRow.GetB(row, FLD_FILTER_CONTEXT), VNDataRow.GetL(row, FLD_FILTER_PROJECT), dsColl);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The lookup collection is built only when none exists. A second Load with another table
        /// therefore changes SourceTableName but keeps the collection from the first table.
        /// </summary>
        internal void Load(string sourceTableName, VNDataStore.DataStoreType dsType, bool filterContext, int filterProject, VNDataStoreCollection dsColl)
        {
            try
            {
                SourceTableName = sourceTableName;
                DSType = dsType;
                IDField = FLD_ID;
                NameField = FLD_NAME;
                Where = "";
                FilterContext = filterContext;
                FilterProject = filterProject;

                if (m_oMqLookupValueCol == null)
                {
                    Type type = typeof(CMqLookupValCol);
                    m_oMqLookupValueCol = (CMqLookupValCol)Activator.CreateInstance(type);
                    // Locals are needed because C# cannot pass properties or expressions by ref to
                    // Initialize.
                    CMqDataStore lookupDataStore = dsColl.Get((int)DSType).MQDataStore;
                    string lookupTableName = SourceTableName;
                    string lookupFilter = "";
                    m_oMqLookupValueCol.Initialize(ref lookupDataStore, ref lookupTableName, ref lookupFilter);
                    m_oMqLookupValueCol.Load();

                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Searches if the value exists in the choice table.
        /// </summary>
        public bool ValueExists(int choiceID)
        {
            // DBTable logs a failed query and returns false, so a missing source table reads the
            // same as a missing ID.
            DBTable dbt = new DBTable(ChoicesDataStore, SourceTableName);

            return dbt.RecordExists(choiceID, FLD_ID);
        }

        /// <summary>
        /// Searches if the value exists in the choice table.
        /// </summary>
        public bool ValueExists(string choiceName)
        {
            // The name check selects nID and treats a zero nID as absent, so a row whose nID is 0
            // is reported as not found.
            DBTable dbt = new DBTable(ChoicesDataStore, SourceTableName);

            return dbt.RecordExists(FLD_NAME, choiceName);
        }

        /// <summary>
        /// Returns the ID of the specified choice name, or 0 when there is none.
        /// </summary>
        public int GetID(string sChoiceName)
        {
            MqEventLog.LogWarning("Is null m_oMqLookupValueCol:" + (m_oMqLookupValueCol == null).ToString());
            int startValue = 0;
            // Returns 0 when Load never built a collection, for example when no definition row was
            // found.
            if (m_oMqLookupValueCol == null)
            {
                return 0;
            }
            return m_oMqLookupValueCol.GetFirstIDFromName(ref sChoiceName, ref startValue);
        }

        /// <summary>
        /// Returns the name of the specified choice ID, or "" when there is none.
        /// </summary>
        public string GetName(int choiceID)
        {
            // A missing row and a logged query error both give a null scalar, which is then passed
            // to IfNull.
            return MqCenUtils.IfNull(new DBTable(ChoicesDataStore, SourceTableName).GetRecordValue(choiceID, FLD_ID, FLD_NAME));
        }

        /// <summary>
        /// Adds new choice values to the table.
        /// </summary>
        public void AddChoicesToDB(string[] newChoiceNames)
        {
            // Each name is added on its own and the success flags are discarded. A null array
            // throws here before any insert.
            foreach (string choice in newChoiceNames)
            {
                ChoiceValue cv = new ChoiceValue();
                cv.ID = ChoiceTable.Take_Next_ID; // we will automatically determine the ID of the new choice value
                cv.Name = choice;
                AddChoiceToDB(cv);
            }
        }

        /// <summary>
        /// Adds a new choice value to the table.
        /// </summary>
        public void AddChoiceToDB(string newChoiceName)
        {
            ChoiceValue cv = new ChoiceValue();
            cv.ID = ChoiceTable.Take_Next_ID; // we will automatically determine the ID of the new choice value
            cv.Name = newChoiceName;
            // The success flag of the core overload is discarded.
            AddChoiceToDB(cv);
        }

        /// <summary>
        /// Adds a new choice value to the table and returns whether it succeeded.
        /// </summary>
        public bool AddChoiceToDB(ChoiceValue newChoice)
        {
            // Passing null makes the core overload start a new statement builder.
            return AddChoiceToDB(newChoice, null);
        }

        /// <summary>
        /// Adds a new choice value to the table and returns whether it succeeded.
        /// </summary>
        public bool AddChoiceToDB(ChoiceValue newChoice, SQLStatementBuilder additionalInsertFields)
        {
            // Returns true when the insert ran and also when the ID or name already existed. Only
            // an exception yields false.
            bool bRet = false;

            try
            {
                MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding a new choice record ID:"
                            + newChoice.ID + ", Name:" + newChoice.Name + ", to table: " + SourceTableName + " in db:"
                            + ChoicesDataStore.DatabaseName, MqEventLog.EventLogLevel.RawData);

                DBTable dbtSrcTable = new DBTable(ChoicesDataStore, SourceTableName);

                bool bNameAlreadyExists = false;
                //Checks to see if we are "auto-adding" the choice value (ID == Take_Next_ID) and if so sees if the name is already in the list; otherwise we will create a new record
                if (newChoice.ID == Take_Next_ID)
                {
                    // The new ID is written back into the caller's ChoiceValue. With nIDs 3, 7 and
                    // 9 present it becomes 10, and if GetMax's query fails it returns 0, which
                    // gives ID 1.
                    if (dbtSrcTable.RecordExists(FLD_NAME, newChoice.Name))
                    {
                        // name already exists
                        bNameAlreadyExists = true;
                    }
                    else
                    {
                        bNameAlreadyExists = false;
                        //we take new id that is max +1
                        newChoice.ID = dbtSrcTable.GetMax(FLD_ID, "") + 1;
                    }
                }

                // An explicit ID already present, or an auto-added name already listed, skips the
                // insert but still counts as success.
                if (!dbtSrcTable.RecordExists(newChoice.ID, FLD_ID) && !bNameAlreadyExists)
                {
                    //need to insert it

                    SQLStatementBuilder sqlInsert;
                    // A builder supplied by the caller is used for the insert in place of a new
                    // one, so Start_Insert and the added fields act on that same object.
                    if (additionalInsertFields == null)
                    {
                        sqlInsert = new SQLStatementBuilder();
                    }
                    else
                    {
                        sqlInsert = additionalInsertFields;
                    }

                    sqlInsert.Start_Insert(SourceTableName);
                    sqlInsert.AddInsertField(FLD_ID, newChoice.ID);
                    sqlInsert.AddInsertField(FLD_NAME, newChoice.Name);

                    // nChoiceID is written only when the table has that column. A SortID of 0
                    // means the next value, so with a highest nChoiceID of 3 the new row gets 4.
                    if (dbtSrcTable.FieldExists("nChoiceID"))
                    {
                        if (newChoice.SortID == 0)
                        {
                            newChoice.SortID = dbtSrcTable.GetMax("nChoiceID", "") + 1; //we take new id that is max +1
                        }
                        sqlInsert.AddInsertField("nChoiceID", newChoice.SortID);
                    }

                    // The dependent column is set only for a nonzero value and only if it exists;
                    // otherwise it is omitted from the insert.
                    if (newChoice.DependentValue != 0 && dbtSrcTable.FieldExists("nDependentFieldID"))
                    {
                        sqlInsert.AddInsertField("nDependentFieldID", newChoice.DependentValue);
                    }

                    sqlInsert.FinishInsert();

                    ChoicesDataStore.ExecuteScalar(sqlInsert);
                }
                else
                {
                    MqEventLog.LogInformation("ChoiceTable.AddToDB, The choice record ID:" + newChoice.ID + " already exists in table: " + SourceTableName + ", db:" + ChoicesDataStore.DatabaseName, MqEventLog.EventLogLevel.RawData);
                }

                bRet = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bRet;
        }

        /// <summary>
        /// Rewrites both nID and tName of the row whose nID is choiceIDToUpdate, so a new ID
        /// renumbers the row, while nChoiceID and the dependent column are kept. There is no try
        /// here, so a failed update throws to the caller.
        /// </summary>
        public bool UpdateChoice(int choiceIDToUpdate, ChoiceValue newChoice)
        {
            //Updating existing choice
            SQLStatementBuilder sqlUpdate = new SQLStatementBuilder();
            sqlUpdate.Start_Update(SourceTableName);
            sqlUpdate.AddUpdateSet(FLD_ID, newChoice.ID);
            sqlUpdate.AddUpdateSet(FLD_NAME, newChoice.Name);
            sqlUpdate.AddEqualCondition(FLD_ID, choiceIDToUpdate);

            ChoicesDataStore.ExecuteScalar(sqlUpdate);

            return true;
        }

        public void RegisterInDB(VNDataStore defDatastore)
        {
            try
            {
                // The existence check uses the same datastore type and source table pair that the
                // Field-based constructor searches by, so a second registration of the same pair
                // adds nothing.
                if (!VNSystemRelationshipObject.ExistsInDB(TBL_DTS_FIELD_VALUE_TABLES,
                     FLD_DS_TYPE, (int)DSType,
                     FLD_SRC_TBL_NAME, SourceTableName,
                     defDatastore))
                {
                    SQLStatementBuilder sqlInsert = new SQLStatementBuilder();
                    sqlInsert.Start_Insert(TBL_DTS_FIELD_VALUE_TABLES);

                    sqlInsert.AddInsertField(FLD_SRC_TBL_NAME, SourceTableName);
                    sqlInsert.AddInsertField(FLD_DS_TYPE, (int)DSType);
                    // ID, Name, Caption, CustomOrder and Editable are written here, but Load does
                    // not read them back.
                    sqlInsert.AddInsertField(FLD_ID, ID);
                    sqlInsert.AddInsertField(FLD_NAME, Name);
                    sqlInsert.AddInsertField(FLD_CAPTION, Caption);
                    sqlInsert.AddInsertField(FLD_CUSTOM_ORDER, CustomOrder);
                    sqlInsert.AddInsertField(FLD_EDITABLE, Editable);
                    sqlInsert.AddInsertField(FLD_FILTER_CONTEXT, FilterContext);
                    sqlInsert.AddInsertField(FLD_FILTER_PROJECT, FilterProject);

                    sqlInsert.FinishInsert();

                    MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding definition of choice table. SQL:" + sqlInsert + " in " + defDatastore.DatabaseName, MqEventLog.EventLogLevel.Debug);

                    defDatastore.ExecuteNonQuery(sqlInsert);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Creates a new choice table if it does not exist yet.
        /// </summary>
        public void CreateInDB(VNDataStore dsToCreateIn)
        {
            try
            {
                // Creates the table with nID as the clustered primary key plus nullable nChoiceID
                // and tName columns, the columns AddChoiceToDB writes. An existing table is kept
                // as it is.
                if (dsToCreateIn != null)
                {
                    if (!dsToCreateIn.GetTable(SourceTableName).Exists())
                    {

                        string sSql = "CREATE TABLE [" + SourceTableName + "]("
                            + " [nID][int] NOT NULL, "
                            + " [nChoiceID] [int] NULL, [tName] [varchar] (255) NULL, CONSTRAINT[PK_" + SourceTableName + "] PRIMARY KEY CLUSTERED ([nID] ASC) "
                            + ")";
                        dsToCreateIn.ExecuteNonQuery(sSql);

                        MqEventLog.LogInformation("ChoiceTable.CreateInDB, Created a new choice table:" + SourceTableName + " in " + dsToCreateIn.DatabaseFullName, MqEventLog.EventLogLevel.Forwarding);
                    }
                    else
                    {
                        MqEventLog.LogInformation("ChoiceTable.CreateInDB, The choice table:" + SourceTableName + " already exists", MqEventLog.EventLogLevel.Forwarding);
                    }
                }
                ChoicesDataStore = dsToCreateIn;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the list of choices (currently always empty).
        /// </summary>
        public List<IChoiceValue> GetChoices(int maxResults)
        {
            return new List<IChoiceValue>();
        }
        
        #endregion
    }
}
