/*
 * Special cases for XML conversion; None is the zero default.
 */
namespace RecordImporter.Enums
{
    public enum XMLConverterSpecialCondition { None, ForChromebooks, ForMicrosoftGraphUsers };
}
