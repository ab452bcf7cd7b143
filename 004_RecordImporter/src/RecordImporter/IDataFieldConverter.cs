/*
 * Contract for turning one source property's value into target text.
 */
using System.Reflection;

namespace RecordImporter
{
    public interface IDataFieldConverter
    {
        bool IsException(PropertyInfo sourcePropInfo);
        /// <summary>
        /// Can rename the target field through the ref parameter and return a second field name.
        /// </summary>
        string Convert(object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues,
            ref string targetFieldName, out string additionalTargetFieldName);
    }
}
