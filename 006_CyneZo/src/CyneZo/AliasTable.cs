/*
 * Data holder for one alias row, filled by DataAccessAliasTable.MatchValue.
 */
using System;

namespace CyneZo
{
    public class AliasTable : IAliasTable
    {
        public Int32 CompositeID { get; set; }
        public Int32 Id { get; set; }
        public String Name { get; set; }
    }
}
