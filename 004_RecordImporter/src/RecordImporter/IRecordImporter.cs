/*
 * Contract for importing a whole table of records in one call.
 */
using RecordImporter.Enums;

namespace RecordImporter
{
    public interface IRecordImporter
    {
        void Import(System.Data.DataTable records);
    }
}
