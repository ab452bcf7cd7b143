using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using MqUtilsNET;
using static CyneZo.VNDataStore;

namespace CyneZo
{
    #region Datatype Definitions

    #region Database Field Definition Routines, Constants, and Variable Declarations

    /// <remarks>
    /// The concept of packing a Field definition into a query string is inspired and
    /// directly borrowed from:
    /// http://www.codeproject.com/KB/cs/QueryStringConstructor_C.aspx
    /// The definition of this class corresponds to the field definition in the database.
    /// </remarks>
    public class DtsFieldDef
    {
        const int CONST_MIN_DATA_TYPE_SIZE = 3;
        #region ISDeclaredDtsField Members
		public int DataViewID = 1; //This property is not persisted in the DATASTORE_FIELDS table
        public const int FLD_ID_ID = 1; 
		public const int FLD_ID_TABLE_NAME = 2;
		public const int FLD_ID_TABLE_DS_TYPE = 3;
		public const int FLD_ID_NAME = 4;
		public const int FLD_ID_DATA_VIEW_ID = 5;
		public const int FLD_ID_DATA_TYPE = 6;
		public const int FLD_ID_DATA_SIZE = 7;
		public const int FLD_ID_CAPTION = 8;	//Used internally by this dataset only.
		public const int FLD_ID_CHOICE_ORDER = 9;
		public const int FLD_ID_REQUIRED = 10;
		public const int FLD_ID_VALUE_TABLE = 11;
		public const int FLD_ID_VALUE_TABLE_DS_TYPE = 12;
		public const int FLD_ID_ENABLED = 13;
		public const int FLD_ID_KEEP_HISTORY = 14;
		public const int FLD_ID_CAN_QUERY_BY = 15;
		public const int FLD_ID_EDITABLE = 17;
		public const int FLD_ID_VISIBLE = 18;
		public const int FLD_ID_RELATED_FIELD = 19;
		public const int FLD_ID_LABEL_CAPTION = 20;
		public const int FLD_ID_ALIAS_SOURCE_TABLE = 21;
		public const int FLD_ID_BOUND_CTRL = 22;
		public const int FLD_ID_TAB_ID = 23;
		public const int FLD_ID_WHERE = 24;
		public const int FLD_ID_INC_IN_DEF_RPTS = 25;
		public const int FLD_ID_REL_TYPE = 26;

        public const int FLD_ID_CONTAINER_TYPE = 27;
        public const int FLD_ID_CONTROL_TYPE = 28;  //Control Type
        public const int FLD_ID_VALUE_TABLE_ID_FIELD = 29; //Only needed if Field Data Type = DATENAME_SINGLE_CHOICE
            //This property (DtsFieldDef.gHasChoiceTable = true) can only be set in the Field Maintenance Dialgo 
            //when the symantic data type (reflected by the field name) is foreign key.
        public const int FLD_ID_VALUE_TABLE_NAME_FIELD = 30; //Only needed if Field Data Type = DATENAME_SINGLE_CHOICE
            //This property (DtsFieldDef.gHasChoiceTable = true) can only be set in the Field Maintenance Dialgo 
            //when the symantic data type (reflected by the field name) is foreign key.
        public const int FLD_ID_GID  = 31;
        public const string FLD_NAME_ID  = "nID";
        public const string FLD_NAME_TABLE_NAME  = "tTableName";
        public const string FLD_NAME_TABLE_DS_TYPE  = "nTableDSType";
        public const string FLD_NAME_NAME  = "tName";
        public const string FLD_NAME_DATA_VIEW_ID  = "nDataViewID";
        public const string FLD_NAME_DATA_TYPE  = "nDataType";
        public const string FLD_NAME_DATA_SIZE  = "nDataSize";
        public const string FLD_NAME_CAPTION  = "tCaption";
        public const string FLD_NAME_CHOICE_ORDER  = "fChoiceOrder";
        public const string FLD_NAME_REQUIRED  = "fRequired";
        public const string FLD_NAME_VALUE_TABLE  = "tFieldValuesTable";
        public const string FLD_NAME_VALUE_TABLE_DS_TYPE  = "nValueTableDSType";
        public const string FLD_NAME_ENABLED  = "fEnabled";
        public const string FLD_NAME_KEEP_HISTORY  = "fKeepHistory";
        public const string FLD_NAME_CAN_QUERY_BY  = "fCanQueryBy";
        public const string FLD_NAME_EDITABLE  = "fEditable";
        public const string FLD_NAME_VISIBLE  = "fVisible";
        public const string FLD_NAME_RELATED_FIELD  = "nRelatedField";
        public const string FLD_NAME_LABEL_CAPTION  = "tLabelCaption";
        public const string FLD_NAME_ALIAS_SOURCE_TABLE  = "tAliasSourceTable";
        public const string FLD_NAME_BOUND_CTRL  = "tBoundControlName";
        public const string FLD_NAME_TAB_ID  = "nDestinationTabID";
        public const string FLD_NAME_WHERE  = "tWhere";
        public const string FLD_NAME_INC_IN_DEF_RPTS  = "fIncludeInDefaultReports";
        public const string FLD_NAME_REL_TYPE = "nRelationshipType";
        public const string FLD_NAME_CONTAINER_TYPE = "nContainerType";
        public const string FLD_NAME_CONTROL_TYPE = "nControlType";  //Control Type
        public const string FLD_NAME_VALUE_TABLE_ID_FIELD = "tValueTableIDFld"; //Only needed if Field Data Type = DATENAME_SINGLE_CHOICE
            //This property (DtsFieldDef.gHasChoiceTable = true) can only be set in the Field Maintenance Dialgo 
            //when the symantic data type (reflected by the field name) is foreign key.
        public const string FLD_NAME_VALUE_TABLE_NAME_FIELD = "tValueTableNameFld"; //Only needed if Field Data Type = DATENAME_SINGLE_CHOICE
            //This property (DtsFieldDef.gHasChoiceTable = true) can only be set in the Field Maintenance Dialgo 
            //when the symantic data type (reflected by the field name) is foreign key.
        public const string FLD_GID  = "tOrigCaption";
        public const string FIELD_DELIMITER = "&";
        public const string VALUE_DELIMITER = "=";

        public string AliasSourceTable;
        private string _boundControlName;
        public bool CanQueryBy;
        public int ContainerType;
        public int ControlType;
        public bool EditableInFieldEditor;
        public bool Enabled;
        private string _caption;
        private int _dataSize;
        private DataType _dataType;
        private int _ID;
        public string Name;
        public string ChoiceTable;
        public DataStoreType ChoiceTable_DSType;
        public string ChoiceTable_IDField; //The name of the field id in the Value Table.  Most often this is "nID"
        public string ChoiceTable_NameField; //The name of the field of the name in the Value Table.  Most often this is "tName"
        public string ChoiceTable_Where; //The where clause will go immidiately after the Value Table name in the
        public bool ChoiceTable_ChoiceOrder; //Select Statement and before the Order By clause (if any)
        public bool KeepHistory;
        private string _labelCaption;
        public string GID;     //GID stands for Glue ID.  It is used for a selection of fields
        public string GID_DB;	// that belong together.  GID+nID+table must be unique.
        public int RelatedField;
        public TableRelationshipType RelationshipType;
        public bool Required;
        public DataStoreType TableDSType;
        public string Table;
        public int TabID;
        public bool Visible;

        #endregion  //ISDeclaredDtsField Memebers

        /// <summary>
        /// Initialize a DtsFieldDef object using default settings.
        /// </summary>
        public DtsFieldDef() { }
        /// <summary>
        /// Initialize a DtsFieldDef object using existing field definition.
        /// </summary> 
        public DtsFieldDef(Field copyFromField)
        {
            CopyFrom(copyFromField);
        }
        /// <summary>
        /// Initialize a DtsFieldDef object using existing field definition.
        /// </summary> 
        public DtsFieldDef(DeclaredDtsField copyFromField)
        {
            this.ID = copyFromField.ID;
            this.Name = copyFromField.Name;
            if (!String.IsNullOrEmpty(copyFromField.GID))
            {
                this.Caption = copyFromField.GID;
                this.LabelCaption = copyFromField.GID;
                this.GID = copyFromField.GID;
            }
        }
        /// <summary>
        /// Copy the field definition from the given field.
        /// </summary>
        /// <param name="copyFromField"></param>
        public void CopyFrom(Field copyFromField)
        {
            this.AliasSourceTable = copyFromField.AliasSourceTable;
            this.BoundControlName = copyFromField.BoundControlName;
            this.CanQueryBy = copyFromField.CanQueryBy;
            this.Caption = copyFromField.Caption;
            this.ChoiceTable = copyFromField.ChoiceTable;
            this.ChoiceTable_Where = copyFromField.ChoiceTable_Where;
            this.ChoiceTable_ChoiceOrder = copyFromField.ChoiceTable_ChoiceOrder;
            this.ChoiceTable_DSType = copyFromField.ChoiceTable_DSType;
            this.ChoiceTable_IDField = copyFromField.ChoiceTable_IDField;
            this.ChoiceTable_NameField = copyFromField.ChoiceTable_NameField;
            this.ControlType = copyFromField.ControlType;
            this.ContainerType = copyFromField.ContainerType;
            this.DataViewID = copyFromField.DataViewID;
            this.DataSize = copyFromField.DataSize;
            this.DataType = copyFromField.DataType;
            this.EditableInFieldEditor = copyFromField.EditableInFieldEditor;
            this.Enabled = copyFromField.Enabled;
            this.GID = copyFromField.GID;
            this.GID_DB = copyFromField.GID_DB;
            this.ID = copyFromField.ID;
            this.LabelCaption = copyFromField.LabelCaption;
            this.KeepHistory = copyFromField.KeepHistory;
            this.Name = copyFromField.Name;
            this.RelatedField = copyFromField.RelatedField;
            this.RelationshipType = copyFromField.RelationshipType;
            this.Required = copyFromField.Required;
            this.TabID = copyFromField.TabID;
            this.Table = copyFromField.Table;
            this.TableDSType = copyFromField.TableDSType;
            this.Visible = copyFromField.Visible;
        }
		internal void LoadFromDatarow(System.Data.DataRow row)
		{
			try
			{
				if ( row != null )
				{
					this.Name = MqCenUtils.IfNull(row[FLD_NAME_NAME]);
					this.ID = MqCenUtils.IfNullL(row[FLD_NAME_ID]);
					this.Caption = MqCenUtils.IfNull(row[FLD_NAME_CAPTION]);
					this.Table = MqCenUtils.IfNull(row[FLD_NAME_TABLE_NAME]);
					this.RelationshipType = (TableRelationshipType)MqCenUtils.IfNullL(row[FLD_NAME_REL_TYPE]);
					this.TableDSType = (DataStoreType)MqCenUtils.IfNullL(row[FLD_NAME_TABLE_DS_TYPE]);
					this.DataType = (DataType)MqCenUtils.IfNullL(row[FLD_NAME_DATA_TYPE]);
					this.ChoiceTable_Where = MqCenUtils.IfNull(row[FLD_NAME_WHERE]);
					this.ChoiceTable = MqCenUtils.IfNull(row[FLD_NAME_VALUE_TABLE]);
					this.ChoiceTable_DSType = (DataStoreType)(MqCenUtils.IfNullL(row[FLD_NAME_VALUE_TABLE_DS_TYPE]));
					this.TabID = MqCenUtils.IfNullL(row[FLD_NAME_TAB_ID]);
					
					this.ControlType = MqCenUtils.IfNullL(row[FLD_NAME_CONTROL_TYPE]);
					this.ContainerType = MqCenUtils.IfNullL(row[FLD_NAME_CONTAINER_TYPE]);

					this.DataViewID = MqCenUtils.IfNullL(row[FLD_NAME_DATA_VIEW_ID]);
					this.DataSize = MqCenUtils.IfNullL(row[FLD_NAME_DATA_SIZE]);
					this.ChoiceTable_ChoiceOrder = MqCenUtils.IfNullBoolean(row[FLD_NAME_CHOICE_ORDER]);
					this.Required = MqCenUtils.IfNullBoolean(row[FLD_NAME_REQUIRED]);
					this.Enabled = MqCenUtils.IfNullBoolean(row[FLD_NAME_ENABLED]);
					this.KeepHistory = MqCenUtils.IfNullBoolean(row[FLD_NAME_KEEP_HISTORY]);
					this.CanQueryBy = MqCenUtils.IfNullBoolean(row[FLD_NAME_CAN_QUERY_BY]);
					this.EditableInFieldEditor = MqCenUtils.IfNullBoolean(row[FLD_NAME_EDITABLE]);
					this.Visible = MqCenUtils.IfNullBoolean(row[FLD_NAME_VISIBLE]);
					this.RelatedField = MqCenUtils.IfNullL(row[FLD_NAME_RELATED_FIELD]);
					this.LabelCaption = MqCenUtils.IfNull(row[FLD_NAME_LABEL_CAPTION]);
					this.AliasSourceTable = MqCenUtils.IfNull(row[FLD_NAME_ALIAS_SOURCE_TABLE]);
					this.BoundControlName = MqCenUtils.IfNull(row[FLD_NAME_BOUND_CTRL]);
					this.ChoiceTable_IDField = MqCenUtils.IfNull(row[FLD_NAME_VALUE_TABLE_ID_FIELD]);
					if ( string.IsNullOrEmpty(this.ChoiceTable_IDField) )
					{
						this.ChoiceTable_IDField = FLD_NAME_ID;
					}
					this.ChoiceTable_NameField = MqCenUtils.IfNull(row[FLD_NAME_VALUE_TABLE_NAME_FIELD]);
					if ( string.IsNullOrEmpty(this.ChoiceTable_NameField) )
					{
						this.ChoiceTable_NameField = FLD_NAME_NAME;
					}
					this.GID_DB = MqCenUtils.IfNull(row[FLD_GID]);
					if ( this.GID_DB == "" )
						this.GID = this.Caption;
					else
						this.GID = this.GID_DB;
				} 
			}
			catch (System.Exception ex) 
			{
				MqEventLog.LogError(ex);
			}
		}
        public string BoundControlName
        {
            get { return _boundControlName; }
            set { _boundControlName = value; }
        }
        public int DataSize
        {
            get { return _dataSize; }
            set { _dataSize = value; }
        }
        public DataType DataType
        {
            get { return _dataType; }
            set 
            {
                _dataType = value;
                if (_dataType == DataType.SingleChoice)
                {
                    _dataSize = CONST_MIN_DATA_TYPE_SIZE;
                }
            }
        }
        public int ID
        {
            get { return _ID; }
            set 
            {
                _ID = value; 
                if (string.IsNullOrEmpty(_boundControlName))
                {
                    _boundControlName = GetDefaultBoundControlName(_ID);
                }
            }
        }
        public string LabelCaption
        {
            get { return _labelCaption; }
            set { _labelCaption = value; }
        }
        public string Caption
        {
            get { return _caption; }
            set
            {
                _caption = value;
                if (string.IsNullOrEmpty(_labelCaption))
                {
                    _labelCaption = _caption;
                }
            }
        }
        public static string EscapeFieldName(string name)
        {
            try
            {
                Random randNbr = new Random();
                string strRandNbr = randNbr.Next(1000, 9999).ToString();
                char cTemp = ' ';
                while ((name.IndexOf(strRandNbr) >= 0))
                {
                    strRandNbr = randNbr.Next(1000, 9999).ToString();
                }
                var dsFieldName = name;
                while (!VNString.IsAlphaNum(dsFieldName, ref cTemp))
                {
                    dsFieldName = dsFieldName.Replace(cTemp.ToString(), strRandNbr);
                }
                dsFieldName = dsFieldName.Replace(strRandNbr, "_");
                return dsFieldName;
            }
            catch (System.Exception)
            {
                return name;
            }
        }
        public static string GetDefaultBoundControlName(int fieldID)
        {
            return fieldID.ToString();
        }
        public string ToString(params int[] fieldIDsToInclude)
        {
            System.Collections.Specialized.NameValueCollection fieldInfo;
            fieldInfo = System.Web.HttpUtility.ParseQueryString(string.Empty);

            //(1) The name of the field ID in the database table.  Usually nID.
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ID, this.ID);
            //(2) The table that contains this field
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TABLE_NAME, this.Table);
            //(3) Table DS Type
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TABLE_DS_TYPE, (int)this.TableDSType);
            //(4) Name of the field in the table;
            // use the declared name because the field may not actually exist, e.g., in the case of choice tables
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_NAME, this.Name);
            //(5) DataView ID
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_VIEW_ID, this.DataViewID);
            //(6) Data Type
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_TYPE, (int)this.DataType);
            //(7) Data Size
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_SIZE, this.DataSize);

            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CAN_QUERY_BY, this.CanQueryBy);


            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CAPTION, this.Caption);
            //(9) Choice Table ChoiceOrder
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CHOICE_ORDER, this.ChoiceTable_ChoiceOrder);
            //(10) Required
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_REQUIRED, this.Required);
            //(11) Choice Table
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE, this.ChoiceTable);
            //(12) Choice Table DS Type
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_DS_TYPE, (int)this.ChoiceTable_DSType);
            //(13) Enabled
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ENABLED, this.Enabled);
            //(14) Keep History
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_KEEP_HISTORY, this.KeepHistory);
            //(17) Editable
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_EDITABLE, this.EditableInFieldEditor);
            //(18) Visible
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VISIBLE, this.Visible);
            //(19) Related Field
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_RELATED_FIELD, this.RelatedField);
            //(20) Label Caption
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_LABEL_CAPTION, this.LabelCaption);
            //(21) Alias Source Table
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ALIAS_SOURCE_TABLE, this.AliasSourceTable);
            //(22) Bound Control
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_BOUND_CTRL, this.BoundControlName);
            //(23) Tab ID
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TAB_ID, this.TabID);
            //(24) Where Clause
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_WHERE, this.ChoiceTable_Where);
            //(26) Relationship Type
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_REL_TYPE, (int)this.RelationshipType);
            //(27) Container Type
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CONTAINER_TYPE, this.ContainerType);
            //(28) Control Type
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CONTROL_TYPE, this.ControlType);
            //(29) Value Table - ID Field  
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_ID_FIELD, this.ChoiceTable_IDField);
            //(30) Value Table - Name Field
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_NAME_FIELD, this.ChoiceTable_NameField);
            //(31) Field GID
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_GID, this.GID);
            return fieldInfo.ToString();
        }
        void AddFieldToQueryString(System.Collections.Specialized.NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID, string fieldValue)
        {
            bool canInclude = false;
			if ( fieldIDsToInclude == null || fieldIDsToInclude.Length == 0 )
			{
				canInclude = true;
			}
			else if (fieldIDsToInclude.Contains(fieldID)) 
				{
					canInclude = true;
				}
            if ( canInclude ) 
            {
				fieldInfo[fieldID.ToString()] = fieldValue;
            }
        }
        void AddFieldToQueryString(System.Collections.Specialized.NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID, int fieldValue)
        {
            this.AddFieldToQueryString(fieldInfo, fieldIDsToInclude, fieldID, fieldValue.ToString());
        }
        void AddFieldToQueryString(System.Collections.Specialized.NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID, bool fieldValue)
        {
            this.AddFieldToQueryString(fieldInfo, fieldIDsToInclude, fieldID, fieldValue.ToString());
        }
    }
    #endregion  //Database Field Definition Routines, Constants, and Variable Declarations


    #region Database Boolean SQL Statement and Variable Declaration

    /// <summary>
    /// This class contains Member SQL BooleanInt being converted to bool variables
    /// </summary>
    public class SQLBoolean
    {
        #region SQL BooleanInt
        public enum BooleanInt
        {
            False = 0,
            True  = 1,
        }
        #endregion
    }

    #endregion  //Database Boolean SQL Statement and Variable Declaration




    #region Database Full SQL Statement Logic and Variable Declaration //For Select, Update, Insert, and Delete

    public class SQLStatement
    {
        /// <summary>
        /// This enum defines the Statement Type that is available.
        /// </summary>
        public enum StatementType
        {
            /// <summary>
            /// This defines the Select Statement instruction type.
            /// </summary>
            Select = 1,
            /// <summary>
            /// This defines the Update Statement instruction type.
            /// </summary>
            Update = 2,
            /// <summary>
            /// This defines the Insert Statement instruction type.
            /// </summary>
            Insert = 3,
            /// <summary>
            /// This defines the Delete Statement instruction type.
            /// </summary>
            Delete = 4,
        }
        private StatementType SQLStatementType { get; }   // [Select/Update/Insert]
        #region Property SQLDataReader
        private string _select;
        private string _from;
        private string _where;
        private string _orderBy;
        private string _groupBy;
        private string _union;

        /// <summary>
        /// This property defines the Select Portion of the SQL Statement
        /// </summary>
        /// <returns>String</returns>
        /// <changed date="2007/SEP/19">
        /// This property need to check the [Select] Portion 
        /// of the string, if there is no [Select] value.
        /// it will add the String to make it Avaiable.
        /// </changed>
        public string Select
        {
            get
            {
                return _select;
            }
            set
            {
                _select = value;
                if (!_select.Trim().StartsWith("SELECT ".Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    _select = "SELECT " + _select;
                }
            }
        }
        /// <summary>
        /// This property defines the From Portion of the SQL Statement
        /// </summary>
        /// <returns>String</returns>
        /// <changed date="2007/SEP/19">
        /// This property need to check the [From] Portion 
        /// of the string, if there is no [From] value.
        /// it will add the String to make it Avaiable.
        /// </changed>
        public string From { 
            get { return _from; }
            set
            {
                _from = value;
                if (!_from.Trim().StartsWith(" FROM ".Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    _from = " FROM " + _from;
                }
            }
        }
        /// <summary>
        /// This property defines the Where Portion of the SQL Statement
        /// </summary>
        /// <returns>String</returns>
        /// <changed date="2007/SEP/19">
        /// This property need to check the [Where] Portion 
        /// of the string, if there is no [Where] value.
        /// it will add the String to make it Avaiable.
        /// </changed>
        public string Where { 
            get { return _where; }

            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _where = value;
                    if ((!_where.Trim().StartsWith(" WHERE ".Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        _where = " WHERE " + _where;
                    }
                }

            }
        }
        /// <summary>
        /// This property defines the Order by Portion of the SQL Statement
        /// </summary>
        /// <returns>String</returns>
        /// <changed date="2007/SEP/19">
        /// This property need to check the [OrderBy] Portion 
        /// of the string, if there is no [OrderBy] value.
        /// it will add the String to make it Avaiable.
        /// </changed>
        public string OrderBy {
            get
            {
                return _orderBy;
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _orderBy = value;
                    if (!_orderBy.Trim().StartsWith(" ORDER BY ".Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        _orderBy = " ORDER BY " + _orderBy;
                    }
                }
            }
        }
        /// <summary>
        /// This property defines the Group by Portion of the SQL Statement
        /// </summary>
        /// <returns>String</returns>
        /// <changedbyname date="2007/SEP/19">
        /// This property need to check the [GroupBy] Portion 
        /// of the string, if there is no [GroupBy] value.
        /// it will add the String to make it Avaiable.
        /// </changedbyname>
        public string GroupBy { 
            get
            {
                return _groupBy;
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _groupBy = value;
                    if (!_groupBy.Trim().StartsWith(" GROUP BY ".Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        _groupBy = " GROUP BY " + _groupBy;
                    }
                }
            }
        }
        /// <summary>
        /// This property defines a SQL [Union] statement which need to be added to the existing
        /// one.
        /// </summary>
        /// <value>
        /// The union statement String value
        /// </value>
        public string Union { 
            get
            {
                return _union;
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _union = value;
                    if (!_union.Trim().StartsWith(" UNION ".Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        _union = " UNION " + _union;
                    }
                }
            }
        }
        #endregion  //Property SQLDataReader

        #region Constructors
        public SQLStatement(StatementType statementType)
        {
            SQLStatementType = statementType;
        }

        #endregion  //Constructors

        #region Methods
        /// <summary>
        /// Get Full SQL Statement
        /// </summary>
        /// <returns></returns>
        public string GetSQL()
        {
            string strSQLStatement = String.Empty;
            try
            {
                switch (SQLStatementType)
                {
                    case StatementType.Select:
                        strSQLStatement = this.Select;
                        break;
                    default:
                        break;
                }
                strSQLStatement += "\n" + this.From;

                strSQLStatement += "\n" + this.Where;
                strSQLStatement += "\n" + this.GroupBy;
                strSQLStatement += "\n" + this.Union;
                strSQLStatement += "\n" + this.OrderBy;

            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
            }
            return strSQLStatement;
        }
        /// <summary>
        /// Get SQL Statement to count rows in SELECT Statement
        /// </summary>
        /// <returns></returns>
        public SQLStatement GetCountSQL()
        {
            SQLStatement s = this.Clone();
            s.Select = "COUNT(*) ";
            s._orderBy = null;
            return s;
        }
        public SQLStatement Clone()
        {
            SQLStatement s = new SQLStatement(this.SQLStatementType);
            s.Select = this.Select;
            s.From = this.From;
            s.Where = this.Where;
            s.OrderBy = this.OrderBy;
            s.GroupBy = this.GroupBy;
            s.Union = this.Union;
            return s;
        }
        public SQLStatement GetFetchRangeSQL(int fromRow, int toRow, string sortColumn)
        {
            SQLStatement s = this.Clone();
            var newSort = sortColumn + " OFFSET " + (fromRow - 1) + " ROWS FETCH NEXT " + (toRow - fromRow + 1) + " ROWS ONLY";
            if (string.IsNullOrEmpty(s.OrderBy))
            {
                s.OrderBy = newSort;
            } else 
            {
                s.OrderBy = s.OrderBy + ", " + newSort;
            }
            return s;
        }
        public void MakeTopN(int n)
        {
            this.Select = this._select.Replace("SELECT ".Trim(), "SELECT  TOP " + n);
        }
        /// <summary>
        /// Override default ToString().
        /// </summary>
        /// <returns>string value of Full SQL Statement String</returns>
        public override string ToString()
        {
            return this.GetSQL();
        }
        #endregion //Methods
    }

    #endregion //Database Full SQL Statement Logic and Variable Declaration
    #endregion  //Datatype Definitions
}
//End Script
