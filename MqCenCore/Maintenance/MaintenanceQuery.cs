using System.Data;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// MaintenanceQuery: the rows of a query of the maintenance tasks, which stop on a query that fails (the data
    /// store logs it and returns no table) rather than take it for no rows.
    /// </summary>
    internal static class MaintenanceQuery
    {
        internal static DataRowCollection Rows(VNDataStore store, SQLStatementBuilder sql)
        {
            DataSet data = store.ExecuteQuery(sql);
            if (data.Tables.Count == 0)
                throw new MqException("The query failed: " + sql);
            return data.Tables[0].Rows;
        }
    }
}
