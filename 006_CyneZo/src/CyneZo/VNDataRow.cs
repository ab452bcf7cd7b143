/*
 * Wraps a DataRow with getters that never fail when a column is missing. Each instance getter
 * hands _row to a static overload, which checks ColumnExists and returns a default when the column
 * is absent: "", 0, DateTime(0), false or 0m. Otherwise the value is converted through the
 * matching MqCenUtils IfNull helper. IsChangedInTable compares one row, through these string
 * getters, with the row in another table that has the same unique value.
 */
using System;
using System.Data;
using System.Linq;
using MqUtilsNET;

namespace CyneZo
{
	public class VNDataRow
	{
		private	DataRow	_row;

        /// <summary>
        /// Leaves _row null; instance getters then pass a null row, ColumnExists catches the
        /// resulting exception and returns false, and every getter yields its default.
        /// </summary>
        public VNDataRow()
        {
            
        }

		public VNDataRow(DataRow row)
		{
			_row = row;
		}

		/// <summary>
		/// Any exception, such as a null row or a detached row with no Table, is treated as a
		/// missing column.
		/// </summary>
		public static bool ColumnExists(DataRow row, string columnName)
		{
			var bResult = false;

			try
			{
				var cols = row.Table.Columns;
				
				if (cols.Contains(columnName))
				{
					bResult = true;
				}
			}
			catch (Exception)
			{
				bResult = false;
			}
			return bResult;
		}

		public string Get(string columnName)
		{
			return Get(_row, columnName);
		}

		public static string Get(DataRow row, string columnName)
		{
			var sResult = "";
			if (ColumnExists(row, columnName))
			{
				sResult = MqCenUtils.IfNull(row[columnName]);
			}
			return sResult;
		}

		public int GetL(string columnName)
		{
			return GetL(_row,columnName);
		}

		public static int GetL(DataRow row, string columnName)
        {
            var iResult = 0;
			if (ColumnExists(row,columnName))
			{
				iResult = MqCenUtils.IfNullL(row[columnName]);
			}
			return iResult;
		}

		public DateTime GetD(string columnName)
		{
			return GetD(_row,columnName);
		}

		public static DateTime GetD(DataRow row, string columnName)
		{
			// Zero ticks is DateTime.MinValue, which callers get back for a missing column.
			var dateResult = new DateTime(0);
			if (ColumnExists(row, columnName))
			{
				dateResult = MqCenUtils.IfNullDate(row[columnName]);
			}
			return dateResult;
		}

		public bool GetB(string columnName)
		{
			return GetB(_row,columnName);
		}

		public static bool GetB(DataRow row, string columnName)
		{
			var bResult = false;
			if (ColumnExists(row, columnName))
			{
				bResult = MqCenUtils.IfNullBoolean(row[columnName]);
			}
			return bResult;
		}

		public decimal GetC(string columnName)
		{
			return GetC(_row, columnName);
		}

		public static decimal GetC(DataRow row, string columnName)
		{
			decimal cResult = 0;
			if (ColumnExists(row, columnName))
			{
				cResult = MqCenUtils.IfNullCurrency(row[columnName]);
			}
			return cResult;
		}

        /// <summary>
        /// Compare this row with a row in a dataset, and an array of columns to exclude - originally used for comparing DATETIME columns because milliseconds differ.
        /// May be used in any comparison of two DataRow's - returns same if equal.
        /// </summary>
        public static ComparisonResults IsChangedInTable(DataRow row, DataTable dataSearchIn, string uniqueField, string[] excludeColumns)
        {
            var comparisonResult = ComparisonResults.NotFound;
            try
            {
                var uniqueId = Get(row, uniqueField);
                // The unique value is quoted into a DataTable.Select filter, and only the first
                // match is compared.
                var rowsFound = dataSearchIn.Select(MqCenUtils.BracketString(uniqueField) + "=" + uniqueId.SurroundSingleQuote());
                if (rowsFound?.Length > 0)
                {
                    var rowFound = rowsFound[0];
                    comparisonResult = ComparisonResults.Same;
                    // Columns come from the source row's table, so columns that exist only in
                    // dataSearchIn are ignored, and a column missing from the found row reads as
                    // "".
                    foreach (var col in row.Table.Columns.OfType<DataColumn>())
                    {
                        var compareThis = true;
                        // Exclusions match names case-insensitively; a null array means every
                        // column is compared.
                        if (excludeColumns?.Contains(col.ColumnName, StringComparer.CurrentCultureIgnoreCase) == true)
                        {
                            compareThis = false;
                        }
                        if (compareThis)
                        {
                            var valSent = Get(row, col.ColumnName);
                            var valLast = Get(rowFound, col.ColumnName);
                            // Values are compared as the strings Get returns; the first difference
                            // decides the result and stops the loop.
                            if (valSent != valLast)
                            {
                                MqEventLog.LogInformation("VNDataRow.IsChangedInTable, Value of column ["+col.ColumnName +"] is ["+valSent+"] in row [" + uniqueField + "]=[" + uniqueId + "], which is different vs Last data: " + valLast);
                                comparisonResult = ComparisonResults.Different;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("VNDataRow.IsChangedInTable, Row with [" + uniqueField + "]=[" + uniqueId + "] not found in Last data. ");
                }
            }
            catch (Exception exc)
            {
                // After an exception the result is whatever had been set before it: NotFound if no
                // match had been found yet.
                MqEventLog.LogError(exc);
            }
            return comparisonResult;
        }
	}
}
