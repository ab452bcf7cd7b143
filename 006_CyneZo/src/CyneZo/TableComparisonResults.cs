/*
 * Holds the IDs not found and the number of changed rows.
 */
using System.Collections.Generic;

namespace CyneZo
{
    public class TableComparisonResults
    {
        public List<string> IDsNotFound { get; set; } = new List<string>();

        public int ChangedCount { get; set; }
    }
}
