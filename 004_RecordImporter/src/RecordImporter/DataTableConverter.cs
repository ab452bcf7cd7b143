/*
 * Builds a DataTable with one string column per property of the first item's runtime type, plus a
 * leading tSID column, and adds one row per item. When recursion is enabled, a nested class-typed
 * property becomes dotted columns named "Parent.Child", and its values are read along that path
 * from the top-level item by GetPropValue. Each instance keeps a single table, so repeated Convert
 * calls add rows to the same table, and columns are added only when missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using MqUtilsNET;
using RecordImporter.Enums;
using MqCenCore;
using Microsoft.Graph;

namespace RecordImporter
{
    public partial class DataTableConverter
    {
        Enums.XMLConverterSpecialCondition _xMLConverterSpecialCondition;
        DataTable _dataStructure;
        bool _getRecursiveProperties;
        /// <summary>
        /// Only this constructor turns on recursion; the other two leave _getRecursiveProperties
        /// false.
        /// </summary>
        public DataTableConverter(bool getRecursiveProperties)
        {
            _dataStructure = new DataTable();
            _getRecursiveProperties = getRecursiveProperties;
        }

        public DataTableConverter(Enums.XMLConverterSpecialCondition xMLConverterSpecialCondition)
        {
            _xMLConverterSpecialCondition = xMLConverterSpecialCondition;
            _dataStructure = new DataTable();
        }

        public DataTableConverter(VNProject project, Enums.XMLConverterSpecialCondition xMLConverterSpecialCondition)
        {
            _VNProject = project;
            _xMLConverterSpecialCondition = xMLConverterSpecialCondition;
            _dataStructure = new DataTable();
        }

        /// <summary>
        /// An empty list makes the index 0 access throw. The error is logged, and the table is
        /// returned with whatever it already held.
        /// </summary>
        public DataTable Convert<T>(IList<T> sourceCollectionObjects)
        {
            try
            {
                PropertyInfo[] objProps = sourceCollectionObjects[0].GetType().GetProperties();
                // The return value is the same top-level array; nested properties are found again
                // while each row is loaded.
                objProps = SetDataStructure(this._dataStructure, objProps, "");
                foreach (T sourceObject in sourceCollectionObjects)
                {
                    DataRow row = _dataStructure.NewRow();
                    // parentName "" marks the top level. Nested calls still pass the top-level
                    // object, because values are resolved by dotted path.
                    DataRow_LoadPropertyValues(row, objProps, sourceObject, "");
                    _dataStructure.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return _dataStructure;
        }

        private PropertyValueType GetValueType(object value)
        {
            if (IsList(value))
            {
                return Enums.PropertyValueType.CollectionType;
            }

            else if (value.GetType() == typeof(DateTime))
            {
                return Enums.PropertyValueType.DateTimeType;
            }
            else if (value.GetType() == typeof(int))
            {
                return Enums.PropertyValueType.IntegerType;
            }
            else if (value.GetType() == typeof(string))
            {
                return Enums.PropertyValueType.StringType;
            }

            return Enums.PropertyValueType.Unknown;
        }

        /// <summary>
        /// Leaves the cell DBNull for a type that is neither a list, DateTime, int nor string. Such
        /// a value is logged at STANDARD level instead of being stored. A null value stores an
        /// empty string.
        /// </summary>
        private void DataRow_LoadPropertyValues(DataRow row, PropertyInfo[] props, object obj, string parentName)
        {
            foreach (var property in props)
            {
                if (IsRecursedInto(property))
                {
                    PropertyInfo[] propsOfProp = property.PropertyType.GetProperties();
                    if (propsOfProp != null)
                    {
                        // Builds the prefix: "" plus "Address" gives "Address", and "Address" plus
                        // "Geo" gives "Address.Geo".
                        DataRow_LoadPropertyValues(row, propsOfProp, obj, parentName == "" ? property.Name : parentName + "." + property.Name);
                    }
                }
                else
                {
                    string propsName = property.Name;
                    if (parentName != "")
                    {
                        propsName = parentName + "." + propsName;
                    }
                    if (FieldExists(row, propsName))
                    {
                        object value = GetPropValue(propsName, obj);
                        if (value != null)
                        {
                            switch (GetValueType(value))
                            {
                                case PropertyValueType.CollectionType:
                                    ManageCollectionTypes(row, obj, property, value, propsName);
                                    break;
                                case PropertyValueType.DateTimeType:
                                    row[propsName] = ((DateTime)value).ToShortDateString();
                                    break;
                                case PropertyValueType.IntegerType:
                                    row[propsName] = (int)value;
                                    break;
                                case PropertyValueType.StringType:
                                    row[propsName] = value.ToString();
                                    break;
                                case PropertyValueType.Unknown:
                                    MqEventLog.LogInformation(propsName + " is type unknown.", MqEventLog.EventLogLevel.STANDARD);
                                    break;
                            }
                        }
                        else if (FieldExists(row, propsName))
                        {
                            row[propsName] = string.Empty;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Walks the dotted path one segment at a time, using each step's runtime type. For
        /// "Manager.DisplayName" it reads obj.Manager, then its DisplayName. A null step or a
        /// missing property returns null, which the row loader stores as "".
        /// </summary>
        public object GetPropValue(String name, object obj)
        {
            foreach (String part in name.Split('.'))
            {
                if (obj == null) { return null; }

                Type type = obj.GetType();
                PropertyInfo info = type.GetProperty(part);
                if (info == null) { return null; }

                obj = info.GetValue(obj, null);
            }
            return obj;
        }
        /// <summary>
        /// Writes the first element only when it is a string. Otherwise, or for an empty list, the
        /// cell keeps DBNull.
        /// </summary>
        private void ManageCollectionTypes(DataRow row, object obj, PropertyInfo property, object value, string colName)
        {
            if (((System.Collections.IList)value).Count > 0)
            {
                string newValue = string.Empty;
                var firstObject = ((System.Collections.IList)value)[0];
                if (TryCast<string>(firstObject, out newValue) && FieldExists(row, colName))
                {
                    row[colName] = firstObject.ToString();
                }
            }
        }

        private bool FieldExists(DataRow row, string fieldName)
        {
            bool isOK = false;
            try
            {
                if (row.Table.Columns.Contains(fieldName))
                {
                    isOK = true;
                }
            }
            catch (Exception)
            {
                isOK = false;
            }
            return isOK;
        }

        /// <summary>
        /// Adds tSID first, on every call including the recursive ones; the Contains check keeps
        /// that, and any repeated column name, to a single column. A class property with no
        /// properties of its own adds no column.
        /// </summary>
        private PropertyInfo[] SetDataStructure(DataTable dataTable, PropertyInfo[] props, string parentName)
        {
            DataColumn col = new DataColumn("tSID");
            col.DataType = typeof(String);
            if (!dataTable.Columns.Contains(col.ColumnName))
                dataTable.Columns.Add(col);

            foreach (var property in props)
            {
                MqEventLog.LogInformation("SetDataStructure - " + property.Name + " " + property.PropertyType.ToString(), MqEventLog.EventLogLevel.DEBUG);
                if (IsRecursedInto(property))
                {
                    PropertyInfo[] propsOfProp = property.PropertyType.GetProperties();
                    if (propsOfProp != null && propsOfProp.Length > 0)
                    {
                        propsOfProp = SetDataStructure(dataTable, propsOfProp, parentName == "" ? property.Name : parentName + "." + property.Name);
                    }
                }
                else
                {
                    string colName = property.Name;
                    if (parentName != "")
                    {
                        colName = parentName + "." + colName;
                    }

                    if (!dataTable.Columns.Contains(colName))
                    {
                        col = new DataColumn(colName);
                        MqEventLog.LogInformation("SetDataStructure - Adding " + col + " to the collection", MqEventLog.EventLogLevel.DEBUG);
                        col.DataType = typeof(String);
                        dataTable.Columns.Add(col);

                    }
                }
            }
            return props;
        }

        /// <summary>In recursive mode, whether a property's own properties are columns in place of its value: a class that is no string, list or the type of the property's owner</summary>
        private bool IsRecursedInto(PropertyInfo property)
        {
            // The IEnumerable test also excludes string, since string implements IEnumerable.
            return _getRecursiveProperties && property.PropertyType.IsClass && property.PropertyType != property.ReflectedType
                && !typeof(System.Collections.IEnumerable).IsAssignableFrom(property.PropertyType);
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
