/*
 * Represents one row of the DTS field table as a field definition, with constants for that table's
 * column names and two ways to reach the field's choice values: a ChoiceTable built once on first
 * use and then kept, and a DataAccessChoiceTable rebuilt on every GetChoiceList call from the base
 * type's data store, table and filter.
 */
using System;
using MqSQL10;

namespace CyneZo
{
    public class Field : DtsFieldDef
    {
        public const string TBL_DTS_FIELDS = "tblDtsFields";
        public const string FLD_ID = "nID";
        public const string FLD_CAPTION = "tCaption";
        public const string FLD_BOUND_CONTROL = "tBoundControlName";
        public const string FLD_DATA_TYPE = "nDataType";
        public const string FLD_TAB_ID = "nDestinationTabID";
        public enum DataSizeEnum: int
        {
            Integer = 3,
            Long = 4,
            Double = 7
        }
        private ChoiceTable _choiceTable;

        VNDataStoreCollection _dsColl;
        public Field(VNDataStoreCollection dsColl)
        {
            _dsColl =dsColl;
        }
        public ChoiceTable ChoiceValues
        {
            get
            {
                if (_choiceTable == null)
                    _choiceTable = new ChoiceTable(this,this._dsColl);
                return _choiceTable;
            }
        }
        DataAccessChoiceTable _dataAccessChoiceTable;
        public DataAccessChoiceTable GetChoiceList(VNDataStoreCollection dataStores)
        {
             // The cached table is cleared first, so a failed build never leaves the previous
             // call's table behind; the exception is logged and rethrown rather than returned as
             // null.
             _dataAccessChoiceTable = null;
            try
            {
               VNDataStore ds = dataStores.Get((int)ChoiceTable_DSType);
               _dataAccessChoiceTable = new DataAccessChoiceTable(ds, ChoiceTable);
                _dataAccessChoiceTable.WhereConditions = this.ChoiceTable_Where;

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                throw;
            }
          
            return _dataAccessChoiceTable;
        }
  
    }
}
