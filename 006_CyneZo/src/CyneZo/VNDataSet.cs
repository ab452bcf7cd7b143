using System.Data;
using System.Linq;
using MqUtilsNET;

namespace CyneZo
{
    class VNDataSet
    {
        /// <summary>
        /// Converts a source DataTable into a CSV string.
        /// </summary>
        /// <param name="sourceTable">This DataTable with the data to convert.</param>
        /// <param name="includeHeaders">Whether to include a header row (columns) in the CSV output or not.</param>
        /// <param name="sRowDelim">The string to be used as the row delimiter in the CSV output.</param>
        /// <param name="sColDelim">The string to be used as the column delimiter in the CSV output.</param>
        /// <param name="sValWrapChar">The character to be used to wrap a column value to escape the delimiter characters</param>
        /// <returns>A CSV string representation of the DataTable</returns>
        public static string ToCSV(DataTable sourceTable, bool includeHeaders, string sRowDelim, string sColDelim, string sValWrapChar)
        {
            // Rows are appended with +=, and the row delimiter also follows the last row. Headers
            // and values both go through QuoteValue, and a DBNull value becomes "". An empty table
            // with includeHeaders gives the header line only.
            var csvString = "";

            if (includeHeaders)
            {
                var headers = sourceTable.Columns.OfType<DataColumn>().Select(column => column.ColumnName.QuoteValue(sValWrapChar));
                csvString = string.Join(sColDelim, headers) + sRowDelim;
            }
            string[] columns = null;
            foreach (DataRow row in sourceTable.Rows)
            {
                columns = row.ItemArray
                    .Select(field => field.ToString().QuoteValue(sValWrapChar))
                    .ToArray();

                csvString += string.Join(sColDelim, columns) + sRowDelim;
            }

            return csvString;
        }
    }
}
