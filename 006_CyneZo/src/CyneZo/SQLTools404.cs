/*
 * Shared enumerations and small interfaces for the data layer: field data types with fixed numeric
 * codes, sort direction, table relationship kinds, comparison outcomes, and contracts for field
 * values, choice values, alias tables, row loading and field-value collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace CyneZo
{
    /// <summary>
    /// Values are explicit and out of declaration order, for example Decimal is 7 while Text is 10,
    /// so any stored or compared code depends on each exact number.
    /// </summary>
    public enum DataType
    {
        Boolean = 1,
        Currency = 5,
        Date = 8,
        Text = 10,
        Memo = 12,
        Time = 101,
        Number = 102,
        Decimal = 7,
        SingleChoice = 103,
        MultiChoice = 104,
        SCC = 105,
        RelatedRecord = 106,
        DateTime = 109,
        SubRecordLink = 110,
        Password = 115,
        HTML = 120,
        SQLRowVersion = 121
    }

    public enum OrderDirection 
    {
        Ascending, 
        Descending
    }

    public enum TableRelationshipType 
    {
        /// <summary>
        /// The main table is -1, which keeps it apart from the positive relationship codes.
        /// </summary>
        RelationshipTypeMainTable = -1, 
        RelationshipType1_1Table = 1, 
        RelationshipType1_MTable = 2, 
        RelationshipTypeM_MTable = 3
    }

    public enum ComparisonResults 
    {
        Same, 
        Different, 
        NotFound
    }

    public interface IFieldValue 
    {
        string GlobalID { get; set; }

        int ID { get; set; }

        object Value { get; set; }
    }

    public interface IChoiceValue 
    {
        int ID { get; set; }

        int SortID { get; set; }

        string Name { get; set; }

        int DependentValue { get; set; }
    }

    public interface IAliasTable 
    {
        int CompositeID { get; set; }

        int Id { get; set; }

        string Name { get; set; }
    }

    public interface IDataLoadable 
    {
        bool Load(DataRow row);
    }

    public interface IFieldValueCollection : IEnumerable 
    {
        void Add(Field fld, object value);

        string ToStringIDs();
    }
}
