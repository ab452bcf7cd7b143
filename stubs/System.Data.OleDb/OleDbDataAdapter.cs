// Stand-in for System.Data.OleDb's OLE DB provider over SQL Server (Mono: "OleDb is not implemented"),
// executing on SQLite through Mono.Data.Sqlite. Fill narrows SQLite's Int64 to Int32 where SQL Server has INT.
using System;
using System.Collections.Generic;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Fill reads every row into memory before it builds the DataTable. Column types come from the
    /// values read rather than from provider schema, so an empty result yields the reader's field
    /// types.
    /// </summary>
    public class OleDbDataAdapter
    {
        private readonly OleDbCommand _selectCommand;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            _selectCommand = new OleDbCommand(selectCommandText, selectConnection);
        }

        /// <summary>Fills (or adds) the table "Table" of <paramref name="dataSet"/>; returns the number of rows added.</summary>
        public int Fill(DataSet dataSet)
        {
            var rows = new List<object[]>();
            var names = new List<string>();
            var types = new List<Type>();
            // The real DbDataAdapter.Fill opens a closed connection and closes it again. Here the
            // connection must already be open, or reaching its Sqlite property throws
            // InvalidOperationException.
            using (SqliteCommand command = _selectCommand.CreateSqliteCommand())
            {
                if (command == null)
                {
                    return 0;
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    var declared = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        names.Add(reader.GetName(i));
                        declared.Add(reader.GetDataTypeName(i) ?? "");
                        types.Add(reader.GetFieldType(i));
                    }
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                    for (int i = 0; i < types.Count; i++)
                    {
                        types[i] = ColumnType(types[i], declared[i], rows, i);
                    }
                }
            }

            DataTable table = dataSet.Tables.Contains("Table") ? dataSet.Tables["Table"] : dataSet.Tables.Add("Table");
            var columns = new DataColumn[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i] == "" ? "Column1" : names[i];
                for (int suffix = 1; Array.Exists(columns, c => c != null && c.ColumnName.Equals(name, StringComparison.OrdinalIgnoreCase)); suffix++)
                {
                    name = (names[i] == "" ? "Column" : names[i]) + suffix;
                }
                columns[i] = table.Columns.Contains(name) ? table.Columns[name] : table.Columns.Add(name, types[i]);
            }
            table.BeginLoadData();
            foreach (object[] values in rows)
            {
                DataRow row = table.NewRow();
                for (int i = 0; i < values.Length; i++)
                {
                    Type type = columns[i].DataType;
                    object value = values[i];
                    row[columns[i]] = value is DBNull || type == typeof(object) || type.IsInstanceOfType(value)
                        ? value
                        : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
                table.Rows.Add(row);
            }
            table.EndLoadData();
            return rows.Count;
        }

        /// <summary>
        /// The column type: what the values are; Int64 becomes Int32 for INT-like or computed (e.g. COUNT(*)) columns
        /// when every value fits, as SQL Server would type them; mixed numbers become Double, other mixes Object.
        /// </summary>
        private static Type ColumnType(Type fieldType, string declared, List<object[]> rows, int column)
        {
            Type type = null;
            bool fitsInt32 = true;
            foreach (object[] values in rows)
            {
                object value = values[column];
                if (value is DBNull)
                {
                    continue;
                }
                Type valueType = value.GetType();
                if (type == null || type == valueType)
                {
                    type = valueType;
                }
                else
                {
                    bool numeric = (type == typeof(long) || type == typeof(double)) && (valueType == typeof(long) || valueType == typeof(double));
                    type = numeric ? typeof(double) : typeof(object);
                }
                fitsInt32 &= !(value is long) || ((long)value >= int.MinValue && (long)value <= int.MaxValue);
            }
            type = type ?? fieldType ?? typeof(object);
            string baseType = declared.Split('(')[0].Trim().Trim('[', ']').ToUpperInvariant();
            bool intLike = baseType == "" || baseType == "INT" || baseType == "INTEGER" || baseType == "SMALLINT" || baseType == "TINYINT";
            return type == typeof(long) && intLike && fitsInt32 ? typeof(int) : type;
        }
    }
}
