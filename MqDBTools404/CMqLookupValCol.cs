using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace MqDBTools404
{
    /// <summary>
    /// CMqLookupValCol: the values (nID, tName) of a lookup (choice) table of a data store.
    /// </summary>
    public class CMqLookupValCol
    {
        private CMqDataStore _dataStore;
        private string _tableName;
        private string _filter;
        private readonly List<KeyValuePair<int, string>> _values = new List<KeyValuePair<int, string>>();

        public void Initialize(ref CMqDataStore dataStore, ref string tableName, ref string filter)
        {
            _dataStore = dataStore;
            _tableName = tableName;
            _filter = filter;
        }

        public void Load()
        {
            _values.Clear();
            string sql = "SELECT [nID], [tName] FROM [" + _tableName + "]" + (String.IsNullOrEmpty(_filter) ? "" : " WHERE " + _filter) + " ORDER BY [nID]";
            using (OleDbConnection connection = new OleDbConnection(_dataStore.ConnectionString()))
            {
                connection.Open();
                DataSet ds = new DataSet();
                new OleDbDataAdapter(sql, connection).Fill(ds);
                foreach (DataRow row in ds.Tables[0].Rows)
                    _values.Add(new KeyValuePair<int, string>(Convert.ToInt32(row[0]), Convert.ToString(row[1])));
            }
        }

        /// <summary>The ID of the first value named name (case-insensitive) with an ID from startValue on; 0 when there is none.
        /// Values added to the table since Load are found too.</summary>
        public int GetFirstIDFromName(ref string name, ref int startValue)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                foreach (KeyValuePair<int, string> value in _values)
                {
                    if (value.Key >= startValue && String.Equals(value.Value, name, StringComparison.OrdinalIgnoreCase))
                        return value.Key;
                }
                if (attempt == 0)
                    Load();
            }
            return 0;
        }
    }
}
