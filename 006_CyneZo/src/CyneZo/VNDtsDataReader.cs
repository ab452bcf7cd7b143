using System;
using System.Data;

namespace CyneZo
{
    public partial class VNDtsDataReader
    {
        FieldCollection m_oFlds;
        MqSQL10.CMqSQLFieldCol m_oSQLFlds;

        public VNDtsDataReader(FieldCollection oFlds, MqSQL10.CMqSQLFieldCol oSQLFlds)
        {
            m_oFlds = oFlds;
            m_oSQLFlds = oSQLFlds;
        }

        /// <summary>
        /// Get item using DTS FIeld, use fieldGID as the query string - e.g. pnnumber
        /// </summary>
        /// <param name="sFieldGID"></param>
        /// <param name="oRow"></param>
        /// <returns></returns>
        public object GetItem(string sFieldGID, DataRow oRow)
        {
            // Any failure is logged and returned as null, so the caller sees the same result as
            // for an unknown field.
            try
            {
                object oRet = null;
                // A field not found leaves the result null instead of reading the row.
                Field oField = m_oFlds.GetField(sFieldGID, true);
                if (oField != null) 
                   oRet = GetItem(oField.ID, oRow);

                return oRet;

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return null;
            }
        }
        /// <summary>
        /// Get item using DTS Fieldid, use fieldID as the query string - e.g. 158
        /// </summary>
        /// <param name="iFldID"></param>
        /// <param name="oRow"></param>
        /// <returns></returns>
        public object GetItem(int iFldID, DataRow oRow)
        {
            // A column missing from the row's table makes the DataRow indexer throw; the catch
            // turns that into null.
            try
            {
                object oRet = null;

                // The column is the field's name, so the row must come from a table whose columns
                // carry the DTS field names.
                string sColName = GetRowColumnName(iFldID);
                if (sColName != null)
                    oRet = oRow[sColName];

                return oRet;

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return null;
            }
        }

        /// <summary>
        /// Sets item to DTS FIeld data value in datarow, use fieldGID as the query string - e.g. pnnumber
        /// </summary>
        /// <param name="sFieldGID"></param>
        /// <param name="oRow"></param>
        /// <returns></returns>
        public bool SetItem(string sFieldGID, DataRow oRow, object value)
        {
            try
            {
                // False means no field, no column, or a failed write; the caller cannot tell them
                // apart.
                bool bRet = false;

                Field oField = m_oFlds.GetField(sFieldGID);
                if (oField != null)
                {
                    string sColName = GetRowColumnName(oField.ID);
                    if (sColName != null)
                    {
                        // A value the column cannot take throws here, and the catch returns false.
                        oRow[sColName] = value;
                        bRet = true;
                    }
                }
                return bRet;

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
