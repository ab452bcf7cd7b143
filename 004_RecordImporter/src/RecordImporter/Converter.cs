/*
 * Turns a list of objects into an in-memory ADO recordset and writes it out through
 * RecordsetToADOXML. ConvertToVNXML calls ObjectsToRecordset, which takes the columns from the
 * first item's public properties, then wraps each item in a ConvertibleObject that adds and fills
 * one row. ConvertibleObject first asks the Converter's optional IDataFieldConverter to handle a
 * property; otherwise it formats the value by its runtime type and encodes it through
 * RemoveSpecialCharacters. Errors are logged with MqEventLog and swallowed at each level, so a
 * failing field or row is skipped and the run continues.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Data;
using Microsoft.Graph;
using ADODB;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;

namespace RecordImporter
{
    public class Converter
    {
        /// <summary>
        /// Optional per-property override; ConvertibleObject checks it for null before calling
        /// IsException, so a null converter means default formatting for every property.
        /// </summary>
        private IDataFieldConverter _dataFieldConverter;
        /// <summary>
        /// Reset on each ObjectsToRecordset call; in this class it is read only by the log
        /// messages.
        /// </summary>
        Type _sourceObjectType;
        public IDataFieldConverter DataFieldConverter
        {
            get
            {
                return _dataFieldConverter;
            }
        }

        string AzureADXmlPath = ConfigurationManager.AppSettings["AzureADXmlPath"];
        private List<string> _azureADFieldNames = new List<string>(new string[]
                {
                    "DisplayName",
                    "GivenName",
                    "Mail",
                    "Surname",
                    "UserPrincipalName",
                    "Id",
                    "JobTitle",
                    "MobilePhone"
                });
        public Converter(IDataFieldConverter dataFieldConverter)
        {
            _dataFieldConverter = dataFieldConverter;
        }
        /// <summary>
        /// Writes nothing when sourceCollectionObjects is null. mergeToSID is optional; when given,
        /// each row's tSIDFieldName is filled by joining the named fields. For example, fields
        /// ["Mail","Id"] with values "a@x" and "42" and delimiter "|" give "a@x|42".
        /// </summary>
        public void ConvertToVNXML<T>(List<T> sourceCollectionObjects, string[] additionalFields, string outputfolderPath,
            string outputFileName, string[] mergeToSID, string tSIDFieldName, string tSIDFieldsDelimiter)
        {
            Recordset recordset = null;
            try
            {
                string outputFilePath = Path.Combine(outputfolderPath, outputFileName);
                MqEventLog.LogInformation("Converter.ConvertToVNXML, Converting objects into file:" + outputFilePath, MqEventLog.EventLogLevel.DEBUG);
                if (sourceCollectionObjects != null)
                {
                    // Returns null for an empty list or when building the recordset fails, so the
                    // merge loop below is skipped.
                    recordset = this.ObjectsToRecordset<T>(sourceCollectionObjects, additionalFields);
                    if (mergeToSID != null && recordset != null)
                    {
                        for (recordset.MoveFirst(); !recordset.EOF; recordset.MoveNext())
                        {
                            string tSidValue = "";
                            foreach (string field in mergeToSID)
                            {
                                // The delimiter goes in only after a non-empty part, so an empty
                                // leading field adds no separator: values "" and "42" give "42",
                                // and "a@x" and "" give "a@x|".
                                if (!string.IsNullOrEmpty(tSidValue))
                                    tSidValue += tSIDFieldsDelimiter;
                                tSidValue += recordset.Fields[field].Value;
                            }
                            recordset.Fields[tSIDFieldName].Value = tSidValue;
                            // Commits the edit to the current record before MoveNext moves to the
                            // next one.
                            recordset.Update(Type.Missing, Type.Missing);
                        }
                    }
                    recordset.RecordsetToADOXML(outputFilePath);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// The columns come from the runtime type of the first item, not from T. Later items are
        /// read through those same PropertyInfo objects; a field that cannot be read from an item
        /// is logged and left unset. A null or empty list returns null.
        /// </summary>
        public Recordset ObjectsToRecordset<T>(List<T> sourceCollectionObjects, string[] additionalFields)
        {
            Recordset recordset = null;
            try
            {
                _sourceObjectType = typeof(T);
                MqEventLog.LogInformation("Converter.ObjectsToRecordset, Converting objects from type:" + _sourceObjectType.Name, MqEventLog.EventLogLevel.DEBUG);
                if (sourceCollectionObjects != null && sourceCollectionObjects.Count > 0)
                {
                    PropertyInfo[] objProps = sourceCollectionObjects[0].GetType().GetProperties();
                    // Throws if an additional field name repeats "tSID" or a property name,
                    // because Fields.Append rejects duplicates; the catch below then logs it and
                    // null is returned.
                    recordset = CreateRSToSave(objProps, additionalFields);
                    foreach (T sourceObject in sourceCollectionObjects)
                    {
                        // One wrapper per item; it holds the item and this Converter so it can
                        // reach DataFieldConverter.
                        ConvertibleObject convertible = new ConvertibleObject(sourceObject, this);
                        convertible.ConvertToRecord(recordset, objProps);
                    }
                }
                else
                    MqEventLog.LogInformation("Converter.ObjectsToRecordset, No objects in the collection of " + _sourceObjectType, MqEventLog.EventLogLevel.DEBUG);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return recordset;
        }

        /// <summary>
        /// Every default-formatted value passes through here before it is stored; values from the
        /// custom field converter do not.
        /// </summary>
        public static string RemoveSpecialCharacters(string str)
        {
            return VNString.XMLAttributeEncode(str);
        }

        /// <summary>
        /// A null connection with a client-side cursor gives a disconnected recordset that lives
        /// only in memory. Fields can only be appended before Open, so SetFieldsTable must run
        /// first.
        /// </summary>
        private Recordset CreateRSToSave(PropertyInfo[] objProps, string[] additionalFields)
        {
            Recordset recordset = new RecordsetClass();
            recordset.ActiveConnection = null;
            recordset.CursorLocation = CursorLocationEnum.adUseClient;
            recordset.CursorType = CursorTypeEnum.adOpenDynamic;
            recordset.LockType = LockTypeEnum.adLockOptimistic;

            SetFieldsTable(recordset, objProps, additionalFields);

            // Opening with no source creates an empty recordset from the appended fields, ready
            // for AddNew.
            recordset.Open(Type.Missing, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
            return recordset;
        }

        /// <summary>
        /// Column order is the additional fields, then tSID, then one column per property. Every
        /// column is adVarChar of size 500, so all values are stored as text.
        /// </summary>
        private void SetFieldsTable(Recordset recordset, PropertyInfo[] props, string[] additionalFields)
        {
            if (additionalFields != null)
            {
                foreach (string field in additionalFields)
                    recordset.Fields.Append(field, DataTypeEnum.adVarChar, 500, FieldAttributeEnum.adFldUnspecified, Type.Missing);
            }
            recordset.Fields.Append("tSID", DataTypeEnum.adVarChar, 500, FieldAttributeEnum.adFldUnspecified, Type.Missing);
            foreach (PropertyInfo property in props)
            {
                recordset.Fields.Append(property.Name, DataTypeEnum.adVarChar, 500, FieldAttributeEnum.adFldUnspecified, Type.Missing);
            }
        }
    }

    /// <summary>
    /// Adds one source object as a new row of a recordset that Converter has already opened.
    /// </summary>
    class ConvertibleObject
    {
        enum DataType
        {
            IntegerType,
            StringType,
            CollectionType,
            DateTimeType,
            Unknown
        }

        private object _objToConvert;
        Converter _converter;
        public ConvertibleObject(object objToConvert, Converter converter)
        {
            _objToConvert = objToConvert;
            _converter = converter;
        }

        /// <summary>
        /// AddNew, the copy and Update must run in this order. If one of them throws, the error is
        /// logged and the record may be left unfinished.
        /// </summary>
        public void ConvertToRecord(Recordset recordset, PropertyInfo[] props)
        {
            try
            {
                recordset.AddNew(Type.Missing, Type.Missing);
                CopyValuesToRS(recordset, props, this._objToConvert);
                recordset.Update(Type.Missing, Type.Missing);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Errors from one property are already caught in CopyValueToRS, so the loop goes on
        /// through every property.
        /// </summary>
        private void CopyValuesToRS(Recordset recordset, PropertyInfo[] props, Object sourceObject)
        {
            try
            {
                foreach (PropertyInfo property in props)
                {
                    CopyValueToRS(recordset, property, sourceObject);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Handles only properties that have a column of the same name. The custom converter may
        /// change the target column through propertyFieldName and may name a second column through
        /// additionalTargetFieldName. Without the custom converter, values are formatted by type: a
        /// list becomes its first string element, a DateTime a short date in the current culture,
        /// an int its decimal text and a string itself. Null and any other type become an empty
        /// string.
        /// </summary>
        private void CopyValueToRS(Recordset recordset, PropertyInfo property, Object obj)
        {
            try
            {
                bool setDefaultValue = true;
                if (recordset.FieldExistsInRec(property.Name))
                {
                    object value = property.GetValue(obj);
                    string valueStr = "";
                    string propertyFieldName = property.Name;
                    string additionalTargetFieldName = "";

                    if (_converter.DataFieldConverter != null && _converter.DataFieldConverter.IsException(property))
                    {
                        // The converter's output is stored as returned; setDefaultValue=false also
                        // skips the encoding below.
                        valueStr = _converter.DataFieldConverter.Convert(value, property, recordset, ref propertyFieldName, out additionalTargetFieldName);
                        setDefaultValue = false;
                    }
                    if (setDefaultValue)
                    {
                        if (value != null)
                        {
                            // Unknown types such as bool, long or double match no case, so
                            // valueStr stays "".
                            switch (GetValueType(value))
                            {
                                case DataType.CollectionType:
                                    valueStr = ManageCollectionTypes(obj, property, value);
                                    break;
                                case DataType.DateTimeType:
                                    valueStr = ((DateTime)value).ToShortDateString();
                                    break;
                                case DataType.IntegerType:
                                    valueStr = ((int)value).ToString();
                                    break;
                                case DataType.StringType:
                                    valueStr = value.ToString();
                                    break;
                            }
                        }
                        else
                            valueStr = string.Empty;
                    }

                    if (setDefaultValue)
                        valueStr = Converter.RemoveSpecialCharacters(valueStr);

                    // The custom converter may have renamed the target, so its existence is
                    // checked again; a missing column is logged as a warning and not treated as an
                    // error.
                    if (recordset.FieldExistsInRec(propertyFieldName))
                    {
                        recordset.Fields[propertyFieldName].Value = valueStr;
                    }
                    else
                    {
                        MqEventLog.LogWarning("ConvertibleObject.CopyValueToRS, [" + propertyFieldName + "] doesn't exist in the target recordset.");
                    }

                    // Only the custom converter sets this name, and that column gets the same
                    // value as the main one.
                    if (!string.IsNullOrEmpty(additionalTargetFieldName))
                    {
                        if (recordset.FieldExistsInRec(additionalTargetFieldName))
                        {
                            recordset.Fields[additionalTargetFieldName].Value = valueStr;
                        }
                        else
                        {
                            MqEventLog.LogWarning("ConvertibleObject.CopyValueToRS, [" + additionalTargetFieldName + "] doesn't exist in the target recordset.");

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The list test comes first, so a List&lt;string&gt; counts as a collection. The other
        /// tests need an exact type match, so long, double or a subclass give Unknown. A boxed
        /// non-null int? is an int and counts as IntegerType.
        /// </summary>
        private DataType GetValueType(object value)
        {
            if (IsList(value))
            {
                return DataType.CollectionType;
            }

            else if (value.GetType() == typeof(DateTime))
            {
                return DataType.DateTimeType;
            }
            else if (value.GetType() == typeof(int))
            {
                return DataType.IntegerType;
            }
            else if (value.GetType() == typeof(string))
            {
                return DataType.StringType;
            }

            return DataType.Unknown;
        }

        private bool IsList(object value)
        {
            return value is System.Collections.IList ||
                    IsGenericList(value);
        }
        private bool IsGenericList(object value)
        {
            var type = value.GetType();
            return type.IsGenericType && typeof(List<>) == type.GetGenericTypeDefinition();
        }

        /// <summary>
        /// Keeps only the first element, and only if it is a string: ["a","b"] gives "a". An empty
        /// list, a null first element or a non-string first element gives "".
        /// </summary>
        private string ManageCollectionTypes(object obj, PropertyInfo property, object value)
        {
            string newValue = string.Empty;
            if (((System.Collections.IList)value).Count > 0)
            {
                var firstObject = ((System.Collections.IList)value)[0];
                if (TryCast<string>(firstObject, out newValue))
                {
                    newValue = firstObject.ToString();
                }
            }
            return newValue;
        }
        /// <summary>
        /// is-test cast; a null obj gives false and default(T).
        /// </summary>
        static bool TryCast<T>(object obj, out T result)
        {
            if (obj is T)
            {
                result = (T)obj;
                return true;
            }
            result = default(T);
            return false;
        }
    }
}
