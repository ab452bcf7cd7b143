/*
 * Reads alias rows for a choice table from a companion table whose name is the choice table's name
 * with "_Alias" added, so "tblColors" becomes "tblColors_Alias". MatchValue selects the rows whose
 * given column equals the filter and returns one AliasTable per row, taking Id from nId and Name
 * from tName. When nothing matches it returns null rather than an empty list.
 * DataAccessChoiceTable creates one of these for the same datastore and table name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MqDBTools404;
using MqUtilsNET;

namespace CyneZo
{
    /// <summary>
    /// Data access for the alias table that belongs to a choice table.
    /// </summary>
    public class DataAccessAliasTable :
        IDAC<AliasTable>
    {
        private const String NameColumn = "tName";

        /// <summary>
        /// Column read into AliasTable.Id; NameColumn supplies AliasTable.Name.
        /// </summary>
        private const String ForeignIdColumn = "nId";
        private CMqDataStoreCollection _dataStoreCollection;
        private cenDataStoreType _cenDataStoreType;

        private String _TableName;


        public VNDataStore VNDataStore { get; set; }

        public SQLStatementBuilder QueryHelper
        {
            get;
            set;
        }

        public AliasTable Data { get; set; }

        public DataAccessAliasTable(VNDataStore vNDataStore, string tableName)
        {
            QueryHelper = new SQLStatementBuilder();

            VNDataStore = vNDataStore;
            _TableName = tableName;
        }



        public void Delete()
        {
            throw new NotImplementedException();
        }

        public AliasTable FindEntityById(int id)
        {
            throw new NotImplementedException();
        }

        public int Insert()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Searches the alias table for the entries whose field matches the filter.
        /// Returns null if nothing is found.
        /// </summary>
        public IEnumerable<AliasTable> MatchValue(string queryField, string filter)
        {
            IList<AliasTable> returnList = new List<AliasTable>();
            try
            {
                // QueryHelper is replaced on every call, so a builder a caller assigned beforehand
                // is discarded.
                QueryHelper = new SQLStatementBuilder();
                QueryHelper.SelectAll(_TableName + "_Alias");
                QueryHelper.AddEqualCondition(queryField, filter);

                using (DataSet rowCountTable = VNDataStore.ExecuteQuery(QueryHelper.ToString()))
                {
                    if (rowCountTable.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow item in rowCountTable.Tables[0].Rows)
                        {
                            // Id is parsed from the cell's text, so a NULL or non-numeric nId
                            // throws a FormatException out of the method.
                            returnList.Add(new AliasTable { Id = Convert.ToInt32(item[ForeignIdColumn].ToString()), Name = item[NameColumn].ToString() });
                        }
                    }
                    else
                    {
                        // Callers must check for null before enumerating the result.
                        returnList = null;
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }

            return returnList;

        }


        public IEnumerable<AliasTable> Query(string queryField, string orderField, OrderDirection direction, int indexFrom, int count, string filter)
        {
            throw new NotImplementedException();
        }

        public void Update()
        {
            throw new NotImplementedException();
        }
    }
}
