using System.Data;

namespace CyneZo
{
    /// <summary>
    /// VNDataRowExtensions: VNDataRow's reading of a DataRow, in extension form.
    /// </summary>
    public static class VNDataRowExtensions
    {
        public static bool ColumnExists(this DataRow row, string columnName)
        {
            return VNDataRow.ColumnExists(row, columnName);
        }

        public static string Get(this DataRow row, string columnName)
        {
            return VNDataRow.Get(row, columnName);
        }
    }
}
