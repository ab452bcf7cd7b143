/*
 * Lists the values of one choice table as ChoiceValue objects that carry only nID and tName,
 * leaving SortID and DependentValue at 0. GetAll selects every row, narrowed by WhereConditions
 * when that is set, and logs both the SQL and the row count. It returns an empty list when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqDBTools404;
using MqUtilsNET;

namespace CyneZo
{
    /// <summary>
    /// Reads the choice values from a choice table.
    /// </summary>
    public class DataAccessChoiceTable
    {
        private CMqDataStoreCollection _dataStoreCollection;
        private cenDataStoreType _cenDataStoreType;
        private DataAccessAliasTable _dataAccessAliasTable;
        private string _tableName;

        public IChoiceValue Data { get; set; }

        public VNDataStore VNDataStore
        {
            get; set;
        }

        public SQLStatementBuilder QueryHelper
        {
            get;
            set;
        }

        public String WhereConditions { get; set; }

        public DataAccessChoiceTable(VNDataStore vNDataStore, String tableName)
        {
            QueryHelper = new SQLStatementBuilder();

            VNDataStore = vNDataStore;
            // An alias reader for the same store and table is created alongside.
            _dataAccessAliasTable = new DataAccessAliasTable(vNDataStore, tableName);
            _tableName = tableName;
        }

        public IEnumerable<IChoiceValue> GetAll()
        {
            IList<IChoiceValue> choiceList = new List<IChoiceValue>();
            // GetAll uses the builder the constructor created, or one a caller assigned, so
            // WhereConditions must be set before the call.
            QueryHelper.SelectAll(_tableName);
            QueryHelper.AndToAllWhere(WhereConditions);
            MqEventLog.LogInformation("DataAccesChoiceTable.GetAll sql:" + QueryHelper.ToString(), MqEventLog.EventLogLevel.Forwarding);
            using (DataSet rowCountTable = VNDataStore.ExecuteQuery(QueryHelper.ToString()))
            {
                MqEventLog.LogInformation("DataAccesChoiceTable.GetAll Rows Count:" + rowCountTable.Tables[0].Rows.Count, MqEventLog.EventLogLevel.Forwarding);
                if (rowCountTable.Tables[0].Rows.Count > 0)
                {
                    //The result of the rowcountTable continas what we need,
                    foreach (DataRow item in rowCountTable.Tables[0].Rows)
                    {
                        choiceList.Add(new ChoiceValue
                        {
                            ID = Convert.ToInt32(item[ChoiceValue.FLD_ID].ToString()),
                            Name = item[ChoiceValue.FLD_NAME].ToString()
                        });
                    }
                }

            }

            return choiceList;
        }
    }
}
