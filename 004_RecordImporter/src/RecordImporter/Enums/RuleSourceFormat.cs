/*
 * Numbering starts at 1: XML=1, Excel=2, API=3, DB=4.
 */
namespace RecordImporter.Enums
{
    public enum RuleSourceFormat { XML = 1, Excel, API, DB};
}
