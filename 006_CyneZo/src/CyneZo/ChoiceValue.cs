using System;
using MqDBTools404;
using System.Data.SqlClient;


namespace CyneZo
{
    /// <summary>
    /// A possible value for the Choice fields.
    /// </summary>
    public class ChoiceValue : IChoiceValue
    {
        public const string FLD_NAME = "tName";                    // Choice program readable name
        public const string FLD_ID = "nID";                        // Unique ID of the choice value
        public const string FLD_CHOICE_ORDER = "nChoiceID";        // Defines the order in which the choice values should be presented
        public const string FLD_DEPENDENT_ID = "nDependentFieldID";   // DependentId for linked child fields
        public const string FLD_SHORT_NAME = "Short_Name";             // A short name to be used in programming

        public Int32 ID { get; set; }
        /// <summary>
        /// Written to nChoiceID. 0 lets AddChoiceToDB use the current maximum + 1.
        /// </summary>
        public Int32 SortID { get; set; }
        public String Name { get; set; }
        /// <summary>
        /// 0 means no dependent value, and nDependentFieldID is then not written.
        /// </summary>
        public Int32 DependentValue { get; set; }
    }
}
