/*
 * Wraps one named table in a VNDataStore and answers single questions about it with one query
 * each: whether a column, row or the table exists, what the largest value of a column is, or what
 * one cell holds. Most methods catch exceptions, log them and return a default of false, 0 or
 * null, so callers cannot tell a missing row from a failed query. AddField and DeleteField check
 * the schema with FieldExists both before and after their ALTER TABLE. The column type comes from
 * DataTypeConverter through GetSQLFieldDefinition.
 */
using System;
using System.Data;
using MqUtilsNET;

namespace CyneZo
{
    /// <summary>
    /// Contains SQL methods to simplify working with a table of a database (datastore).
    /// </summary>
    public class DBTable
    {
        /// <summary>
        /// Set once by the constructor; every query runs on _ds against _tableName.
        /// </summary>
        VNDataStore _ds;
            string _tableName;

         /// <summary>
         /// The condition-based RecordExists returns this column, so only tables keyed by nID can
         /// yield a found ID.
         /// </summary>
         public const String DEFAULT_FLD_ID = "nID";
        
        /// <summary>
        /// Constructs a new table object for the given datastore and table name.
        /// </summary>
        public DBTable(VNDataStore ds, string tableName)
        {
            _ds = ds;
            _tableName = tableName;
        }

        /// <summary>
        /// Checks if the field exists in the table.
        /// </summary>
        public bool FieldExists(string fieldName)
        {
            bool bReturn = false;

            SQLStatementBuilder sqlStateBuilder = new SQLStatementBuilder();
            sqlStateBuilder.Select(fieldName, _tableName, 1);

            // Only the result's schema matters here: an existing column appears in Columns even
            // when the table has no rows. This method has no try, so an exception from
            // ExecuteQuery reaches the caller.
            DataSet result = _ds.ExecuteQuery(sqlStateBuilder.ToString(), false);

            if (result != null && result.Tables.Count > 0 && result.Tables[0].Columns.Contains(fieldName))
            {
                bReturn = true;
            }

            return bReturn;
        }

        /// <summary>
        /// Checks if the table exists from the data source.
        /// </summary>
        public bool Exists()
        {
            bool bReturn = false;

            try
            {
                // Doubling the single quotes keeps the name inside the SQL literal, and the CASE
                // turns the check into a scalar 1 or 0. The query filters only on table_name, so a
                // table with this name in any schema matches.
                string sSql = "SELECT case when exists((select * from information_schema.tables where table_name = '" + (_tableName ?? "").Replace("'", "''") + "')) then 1 else 0 end";

                bReturn = ((int)_ds.ExecuteScalar(sSql) == 1);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bReturn;
        }

        /// <summary>
        /// Builds the column part of ALTER TABLE ADD. Text with size 50 gives " [tNote] NVARCHAR
        /// (50)", and Boolean gives " [fDone] BIT DEFAULT '0'  NOT NULL". The default lets a NOT
        /// NULL column be added to a table that already has rows.
        /// </summary>
        private string GetSQLFieldDefinition(string fieldName, DataType dataType, int dataSize)
        {
            string sSqlDataType = DataTypeConverter.ConvertToSQLName(dataType, dataSize);
            if (dataType == DataType.Text || dataType == DataType.Password)
            {
                sSqlDataType = sSqlDataType + " (" + dataSize + ")";
            }

            string sDefinitionRest = "";

            //Boolean Default 0 and NOT NULL
            if (dataType == DataType.Boolean)
            {
                sDefinitionRest += " DEFAULT '0' ";
                sDefinitionRest += " NOT NULL";
            }

            return " [" + fieldName + "] " + sSqlDataType + sDefinitionRest;
        }

        /// <summary>
        /// Adds a new field to the table.
        /// </summary>
        public bool AddField(string fieldName, DataType dataType, int dataSize)
        {
            bool bReturn = false;

            try
            {
                // An empty or null name returns false without any query. Otherwise the result is
                // true when the column exists afterwards, whether it was just added or was already
                // there.
                if (!string.IsNullOrEmpty(fieldName))
                {
                    if (!FieldExists(fieldName))
                    {
                        string sSql = "ALTER TABLE [" + _tableName + "] ADD " + GetSQLFieldDefinition(fieldName, dataType, dataSize);

                        _ds.ExecuteScalar(sSql);
                        MqEventLog.LogInformation("DBTable.AddField, Field: [" + fieldName + "] added with: " + sSql, MqEventLog.EventLogLevel.Forwarding);

                        // Success is judged by a second schema check, not by the ALTER statement.
                        bReturn = FieldExists(fieldName);
                    }
                    else
                    {
                        bReturn = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("DBTable.AddField:" + ex);
            }

            return bReturn;
        }

        /// <summary>
        /// Checks if the field exists and deletes it.
        /// </summary>
        public bool DeleteField(string fieldName)
        {
            bool bReturn = false;

            try
            {
                // Returns true when the column is absent afterwards, including when it never
                // existed. An empty name returns false.
                if (!string.IsNullOrEmpty(fieldName))
                {
                    if (FieldExists(fieldName))
                    {
                        string sSql = "ALTER TABLE [" + _tableName + "] DROP COLUMN [" + fieldName + "] ";

                        _ds.ExecuteScalar(sSql);
                        MqEventLog.LogInformation("DBTable.DeleteField, Field: [" + fieldName + "] deleted with: " + sSql, MqEventLog.EventLogLevel.Forwarding);

                        bReturn = !FieldExists(fieldName);
                    }
                    else
                    {
                        bReturn = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bReturn;
        }

        /// <summary>
        /// Checks if the specified record ID exists in the table
        /// searching in the table's specified field.
        /// </summary>
        public bool RecordExists(int idToSearch, string fieldNameToSearchIn)
        {
            bool bReturn = false;

            try
            {
                SQLStatementBuilder sqlWhere = new SQLStatementBuilder();
                sqlWhere.Select(fieldNameToSearchIn, _tableName);
                sqlWhere.AddEqualCondition(fieldNameToSearchIn, idToSearch);

                object recordStatus = _ds.ExecuteScalar(sqlWhere);
                // The query selects the searched column itself, so a match returns the same value.
                // No row gives null, and null or any other value gives false.
                if (recordStatus != null && (Convert.ToInt32(recordStatus) == idToSearch))
                {
                    bReturn = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bReturn;
        }

        public bool RecordExists(SQLStatementBuilder sqlWhere, out int foundRecordID)
        {
            bool bReturn = false;
            foundRecordID = ChoiceTable.ID_NotFound;

            try
            {
                // Adds the nID select to the caller's builder, which changes that builder.
                sqlWhere.Select(DEFAULT_FLD_ID, _tableName);

                foundRecordID = MqUtilsNET.MqCenUtils.IfNullL(_ds.ExecuteScalar(sqlWhere));
                // A zero result means not found. An nID that really is 0 is therefore reported as
                // ID_NotFound as well.
                if (foundRecordID != 0)
                {
                    bReturn = true;
                }
                else
                {
                    foundRecordID = ChoiceTable.ID_NotFound;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bReturn;
        }
        
   		/// <summary>
		/// Checks if the record exists.
		/// </summary>
		public bool RecordExists(SQLStatementBuilder sqlWhere)
		{
			bool bReturn = false;

			try
			{
                // Reads whole rows instead of one scalar, so it also works for tables without nID;
                // one matching row is enough for true.
                sqlWhere.SelectAll(_tableName);
				DataSet rowCountTable = _ds.ExecuteQuery(sqlWhere);

				DataTable rowCountDataTable = rowCountTable.Tables[0];
				if (rowCountDataTable.Rows.Count > 0) 
				{
					bReturn = true;
				}  
			}
			catch(Exception ex)
			{
				MqEventLog.LogError(ex);
			}

			return bReturn;
		}        

        /// <summary>
        /// Checks if the record exists and also return the record ID.
        /// </summary>
        public bool RecordExists(string fieldNameToSearchIn, string valueToSearch, out int foundRecordID)
        {
            bool bReturn = false;
            // Stays -1 only if building the condition throws. Otherwise the inner call sets
            // ID_NotFound or the found nID.
            foundRecordID = -1;

            try
            {
                SQLStatementBuilder sqlWhere = new SQLStatementBuilder();
                sqlWhere.AddEqualCondition(fieldNameToSearchIn, valueToSearch);

                bReturn = RecordExists(sqlWhere, out foundRecordID);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bReturn;
        }

        /// <summary>
        /// Checks if the record exists.
        /// </summary>
        public bool RecordExists(string fieldNameToSearchIn, string valueToSearch)
        {
            // Name-only check; the found ID is discarded.
            int foundRecordID = -1;

            return RecordExists(fieldNameToSearchIn, valueToSearch, out foundRecordID);
        }

        /// <summary>
        /// Returns the maximum field value from the table.
        /// </summary>
        public int GetMax(string fieldForMax, string where)
        {
            int fieldNameMaxValue = 0;

            try
            {
                SQLStatementBuilder sqlWhere = new SQLStatementBuilder();
                // Sorting descending and reading the first scalar gives the maximum, so the values
                // 2, 9 and 5 yield 9. An error yields 0.
                sqlWhere.Select(fieldForMax, _tableName, 1);
                sqlWhere.AndToAllWhere(where);
                sqlWhere.Sort(fieldForMax, OrderDirection.Descending);

                fieldNameMaxValue = MqUtilsNET.MqCenUtils.IfNullL(_ds.ExecuteScalar(sqlWhere));

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return fieldNameMaxValue;
        }

        /// <summary>
        /// Selects the value of the specified field for the given ID.
        /// </summary>
        public object GetRecordValue(int idToSearch, string fieldNameToSearchIn, string fieldNameToReturn)
        {
            object returnObject = null;

            try
            {
                SQLStatementBuilder sqlWhere = new SQLStatementBuilder();
                sqlWhere.Select(fieldNameToReturn, _tableName);
                sqlWhere.AddEqualCondition(fieldNameToSearchIn, idToSearch);

                // Returns the raw scalar, null after an error, and leaves conversion to the
                // caller.
                returnObject = _ds.ExecuteScalar(sqlWhere);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return returnObject;
        }
    }
}
