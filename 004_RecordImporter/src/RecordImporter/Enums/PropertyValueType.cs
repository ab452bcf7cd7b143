/*
 * Kinds of value a record property can hold, with Unknown as fallback.
 */
namespace RecordImporter.Enums
{
    public enum PropertyValueType { IntegerType, StringType, CollectionType, DateTimeType, Unknown};
}
