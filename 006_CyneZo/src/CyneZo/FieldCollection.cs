using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace CyneZo
{
    /// <summary>
    /// Represents a collection of DTS fields - by default the collection constructor will gather DTS fields from tblDtsFields
    /// Provides methods to locate single field
    /// Also allows query generation using a lambda expression e.g FieldCollection.FindAll(field => field.TargetTable == someTable)
    /// </summary>
    public class FieldCollection : IEnumerable
    {
        private VNDataStoreCollection _dsColl;
        private List<Field> _fields  = new List<Field>();
        private string _source ="";//helps with debugging
        /// <summary>
        /// Loads at construction and never again unless Reload is called, so rows added later are
        /// not seen.
        /// </summary>
        public FieldCollection(VNDataStoreCollection dsColl)
        {
            _dsColl  = dsColl;
            LoadFromDB(Field.TBL_DTS_FIELDS);
        }
        public FieldCollection(VNDataStoreCollection dsColl, string srcTable)
        {
            _dsColl = dsColl;
            LoadFromDB(srcTable);
        }
        /// <summary>
        /// Rows come ordered by nID, and a row whose ID is already present is skipped, so the first
        /// row for an ID wins. Any failure is logged and swallowed, keeping whatever had been added
        /// so far.
        /// </summary>
        void LoadFromDB(string srcTable)
        {
            StringBuilder sb = new StringBuilder(3000);
            try
            {
                string sSQL = "SELECT * FROM [" + srcTable + "] ORDER BY [nID]";

                VNDataStore ds = _dsColl.Get(VNDataStore.VNDataStoreEnum.vncensusdevelopment);
                _source = ds.DatabaseName + " >> " +  srcTable;
                DataSet oDs = ds.ExecuteQuery(sSQL);

                using (DataTable dtFields = oDs.Tables[0])
                {
                    sb.Append(" with SQL:" + sSQL + ", Count:" + dtFields.Rows.Count);
                    foreach (DataRow dr in dtFields.Rows)
                    {
                        Field itm = new Field(_dsColl);
                        itm.LoadFromDatarow(dr);
                        if (!this.Exists(itm.ID))
                        {
                            sb.Append("\nAdding Dts Field: " + itm.Name + ", ID:" + itm.ID);
                            _fields.Add(itm);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            // Runs even after a failure, with whatever text was gathered before it.
            MqUtilsNET.MqEventLog.LogInformation("FieldCollection.LoadFromDB, Loading Dts Fields: " + sb, MqUtilsNET.MqEventLog.EventLogLevel.LowPriorityInfo);
        }
        public bool Exists(int ID)
        {
            return _fields.Exists(x => x.ID.Equals(ID));
        }
        /// <summary>
        /// This method will retreive the first field in the collection with a given name (sFieldName), with a given relationship type (iRelationShipType)
        /// However, because some fields are used as destinations by multiple tables, if you give a list of fieldIDs, the one with the lowest ID will be returned
        /// For example, Accessories/Structure || pole not PED/accs. My understanding is that location ID to be used is the one with the lowest ID
        /// in such cases, as this is reliably the same field across all device VNData modules within the census family of applications.
        /// IDs greater than 9000 are FormExportID based fields for 1:1 tables.
        /// </summary>
        /// <param name="sFieldName"></param>
        /// <param name="iRelationShipType"></param>
        /// <param name="possibleFieldIDs"></param>
        /// <returns></returns>
        public Field GetFirstField(string sFieldName, TableRelationshipType iRelationShipType, int[] possibleFieldIDs)
        {
            // Walks the matches in list order, each pass asking for the first one with an ID above
            // the last rejected one. Example: matches 12, 40 and 9010 with possibleFieldIDs {40,
            // 9010}: 12 is rejected, the search restarts above 12 and returns 40. This gives the
            // lowest ID only while list order follows ID; a lower-ID match placed after a rejected
            // higher one is never reached.
            int iSearchFromFldID = 0;
            bool bFieldIsInList = true;
            bool bOneOfFieldIDisInList = false;

            Field result = null;

            while (bFieldIsInList)
            {
                // possibleFieldIDs must not be null, since it is searched for every match; an
                // empty array rejects every match, so null is returned.
                result = _fields.FirstOrDefault(
                      x => x.Name.Equals(sFieldName, StringComparison.CurrentCultureIgnoreCase)
                      && x.RelationshipType == iRelationShipType
                      && x.ID > iSearchFromFldID); //find the field with the lowest ID - possible field IDs have to be checked

                if (result == null)
                {
                    bFieldIsInList = false;

                    MqUtilsNET.MqEventLog.LogInformation("FieldCollection.GetFirstField, No field found for name: " + sFieldName +" Relationship type:" + iRelationShipType + " and ID>"+iSearchFromFldID +"\nSource:" + _source, MqUtilsNET.MqEventLog.EventLogLevel.LowPriorityInfo);
                    break;
                }
                else if (possibleFieldIDs.Contains(result.ID))
                {
                    bFieldIsInList = false;
                    bOneOfFieldIDisInList = true;
                    break;
                }
                else
                {
                    MqUtilsNET.MqEventLog.LogInformation(result.ID.ToString() + " not found in possible field IDs\nSource: " + _source, MqUtilsNET.MqEventLog.EventLogLevel.LowPriorityInfo);
                    iSearchFromFldID = result.ID;
                }
            }
            // A result is returned only if it was found in possibleFieldIDs; running out of
            // matches returns null.
            if (!bOneOfFieldIDisInList)
                return null;
            else
                return result;

        }
        /// <summary>
        /// This method will retreive the first field in the collection with a given name (sFieldName), with a given relationship type (iRelationShipType)
        /// however it doesn't cater for multiple fields with the same name and postgresql destination. See GetFirstField(sFieldName, iRelationShipType, possibleFieldIDs)
        /// </summary>
        /// <param name="sFieldName"></param>
        /// <param name="iRelationShipType"></param>
        /// <returns></returns>
        public Field GetFirstField(string sFieldName)
        {
            return GetFirstField(sFieldName, TableRelationshipType.RelationshipTypeMainTable);
        }
        public Field GetFirstField(string sFieldName, TableRelationshipType iRelationShipType)
        {
            Field result = _fields.FirstOrDefault(
                x => x.Name.Equals(sFieldName, StringComparison.CurrentCultureIgnoreCase)
                && x.RelationshipType == iRelationShipType);

            // Falls back to GetField, which treats the name as a GID and then a caption and
            // ignores relationship type, so the field returned may belong to another relationship.
            if (result == null)
                result = GetField(sFieldName);

            if (result == null)
                MqUtilsNET.MqEventLog.LogWarning("FieldCollection.GetFirstField, No field found for name: [" + sFieldName + "], and relationship type:" + iRelationShipType +"\nSource:" + _source, MqUtilsNET.MqEventLog.EventLogLevel.LowPriorityInfo);

            return result;
        }
        /// <summary>
        /// returns a list of fields - with possibility that there could be more than one in the list
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="relationShipType"></param>
        /// <returns></returns>
        public List<Field> GetFields(string fieldName, TableRelationshipType relationShipType)
        {
            var result = _fields.FindAll(
                           x => x.Name.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase)
                              && x.RelationshipType == relationShipType);

            return result;
        }
        public int[] GetFieldIDs(string fieldName, TableRelationshipType relationShipType)
        {
            // Stays null, not an empty array, when nothing matches, so callers must check for
            // null.
            int[] intArray = null;
            var fields = this.GetFields(fieldName, relationShipType);
            if (fields != null && fields.Count > 0)
            {
                intArray = new int[fields.Count];
                int iCount = 0;
                foreach (Field field in fields)
                {
                    intArray[iCount] = field.ID;
                    iCount++;
                }
            }
            string items = "";
            if(intArray != null)
                items = string.Join(",", intArray);

            MqUtilsNET.MqEventLog.LogInformation("FieldCollection.GetFieldIDs, For Field: " + fieldName + ", IDs found: " + items, MqUtilsNET.MqEventLog.EventLogLevel.LowPriorityInfo);
            return intArray;
        }
        /// <summary>
        /// added for vnstation core DLL
        /// </summary>
        /// <param name="GID"></param>
        /// <param name="warningIfItDoesNotExist"></param>
        /// <returns></returns>
        public Field GetField(string GID, bool warningIfItDoesNotExist = true)
        {
            // Matches on GID first and only then on caption, both ignoring case. The GID warning
            // is logged before the caption is tried, so a caption hit still leaves a warning.
            Field result = _fields.FirstOrDefault(
                x => x.GID.Equals(GID, StringComparison.CurrentCultureIgnoreCase));

            if (result == null)
            {
                if (warningIfItDoesNotExist)
                {
                    StackTrace st = new StackTrace();
                    MqUtilsNET.MqEventLog.LogWarning("FieldCollection.GetField, No field found for gid: " + GID +"\nSource:" + _source + "\nStack:" + st,MqUtilsNET.MqEventLog.EventLogLevel.LowPriorityInfo);
                }
                result = _fields.FirstOrDefault(
                x => x.Caption.Equals(GID, StringComparison.CurrentCultureIgnoreCase));//look for a caption too

                if (result == null && warningIfItDoesNotExist)
                    MqUtilsNET.MqEventLog.LogWarning("FieldCollection.GetField, No field found for caption: " + GID + "\nSource:" + _source, MqUtilsNET.MqEventLog.EventLogLevel.LowPriorityInfo);

            }
            return result;
        }

        ///vnstation core
        public Field GetField(DeclaredDtsField field)
        {
            Field result = null;
            // A non-zero ID decides alone: if no field has that ID, GID and Name are not tried.
            if (field.ID != 0)
            {
                result = GetField(field.ID);
            }
            else
            {
                if (!string.IsNullOrEmpty(field.GID))
                    result = GetField(field.GID);
                if (result == null && !string.IsNullOrEmpty(field.Name))
                {
                    // GetFirstField already falls back to GID and caption under any relationship,
                    // so the 1:1 table lookup runs only when that fallback also finds nothing.
                    result = GetFirstField(field.Name, TableRelationshipType.RelationshipTypeMainTable);
                    if(result == null)
                            result = GetFirstField(field.Name, TableRelationshipType.RelationshipType1_1Table);
                }
            }
            return result;
        }


        /// <summary>
        /// returns the field with the given ID
        /// </summary>
        /// <param name="iFieldID"></param>
        /// <returns></returns>
        public Field GetField(int iFieldID)
        {
            Field result = _fields.FirstOrDefault(
                x => x.ID == iFieldID);
       
            if(result == null)
                MqUtilsNET.MqEventLog.LogWarning("FieldCollection.GetField, No field found for id: " + iFieldID + "\nSource:" + _source, MqUtilsNET.MqEventLog.EventLogLevel.LowPriorityInfo);
        
            return result;
        }

        /// <summary>
        /// This query will retrieve all the field IDs used in a given tab
        /// </summary>
        /// <param name="tabID"></param>
        /// <returns></returns>
        public SQLStatementBuilder GetQuery_FieldIDsInTab(int tabID)
        {
             SQLStatementBuilder sbSql = new SQLStatementBuilder();

            // The text carries only the inner brackets between database and table name, so the
            // outer pair must come from Select.
            sbSql.Select(Field.FLD_ID, _dsColl.Get(VNDataStore.VNDataStoreEnum.vncensusdevelopment).DatabaseName + "].dbo.[" + Field.TBL_DTS_FIELDS);
            sbSql.AddEqualCondition(Field.FLD_TAB_ID, tabID);
            return sbSql;
        }

        /// <summary>
        /// this is designed for complex look up when joining tables
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
       public string GetLookupTableName(string fieldName, int id)
       {
           
           // Returns an empty string when the field is missing or the lookup throws; the exception
           // is only logged.
           string sRet = string.Empty;
           try 
           {
               Field field = GetFirstField(fieldName, TableRelationshipType.RelationshipTypeMainTable);
               if (field != null)
                {
                    sRet = field.ChoiceValues.GetName(id);
                }
               return sRet;
                
           }
           catch (Exception ex) 
           {
               MqUtilsNET.MqEventLog.LogError(ex);
               return sRet;
           }
       }
       public Field FirstWithRelatedField(int fieldIDToSearch)
       {
           Field result = _fields.FirstOrDefault(
               x => x.RelatedField == fieldIDToSearch);
           return result;
           
       }

        #region swallow collection methods LINQ needs use of them - for LINQ implementation
        /// <summary>
        /// Non-generic, so LINQ queries over the collection need Cast&lt;Field&gt;() or
        /// OfType&lt;Field&gt;() first; FindAll avoids that.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return ((IEnumerable)_fields).GetEnumerator();
        }
        /// <summary>
        /// Reload the collection - needed if user has just added a new field, as constructor doesn't do a refresh
        /// </summary>
        public void Reload()
        {
            // Without Clear, the ID check in LoadFromDB would skip every row already held, so
            // changed rows would stay stale. Reload always reads TBL_DTS_FIELDS, even if the
            // collection was built from another table.
            _fields.Clear();
            LoadFromDB(Field.TBL_DTS_FIELDS);
        }
        /// <summary>
        /// Find list of entities with a match - usually given as a lambda expression.
        /// feed results back into another fieldcollection to create the source.
        /// </summary>
        /// <param name="match"></param>
        /// <returns></returns>
        public List<Field> FindAll(Predicate<Field> match)
        {
            // Returns a new list; adding to or removing from it leaves this collection unchanged.
            return _fields.FindAll(match);
        }
        #endregion
    }
}
