/*
 * Checks whether a row matching a set of key values exists in a table, through ExistsInDB
 * overloads that take one to four equality conditions with int or string values. Each overload
 * builds a SELECT of the first key column with SQLStatementBuilder, adds one condition per pair,
 * runs it as a scalar on the given VNDataStore, and returns true when the returned value equals
 * the first key value. Any exception is logged and reported as false, so a query error cannot be
 * told apart from a missing row.
 */
using System;
using System.Linq;
using MqUtilsNET;

namespace CyneZo
{
    public class VNSystemRelationshipObject
    {

        /// <summary>
        /// Two int keys. The selected column is fkField1 and it is filtered to fkValue1, so any
        /// matching row yields fkValue1 and the comparison works as a row-exists test.
        /// </summary>
        public static bool ExistsInDB(string table, string fkField1, int fkValue1, string fkField2, int fkValue2, VNDataStore ds)
        {
            bool bRet = false;

            try
            {
                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.Select(fkField1, table);
                sb.AddEqualCondition(fkField1, fkValue1);
                sb.AddEqualCondition(fkField2, fkValue2);
                // The scalar goes through IfNullL before the int comparison, e.g. fkValue1 = 12
                // with a matching row gives 12 == 12 and true.
                if (MqCenUtils.IfNullL(ds.ExecuteScalar(sb)) == fkValue1)
                    bRet = true;
            }
            catch (System.Exception ex)
            {
                // bRet stays false here, so an error reads the same as no match.
                MqEventLog.LogError(ex);
            }
            return bRet;
        }
        /// <summary>
        /// Same as the two-int overload, except that the second condition compares a string value.
        /// </summary>
        public static bool ExistsInDB(string table, string fkField1, int fkValue1, string fkField2, string fkValue2, VNDataStore ds)
        {
            bool bRet = false;

            try
            {
                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.Select(fkField1, table);
                sb.AddEqualCondition(fkField1, fkValue1);
                sb.AddEqualCondition(fkField2, fkValue2);
                if (MqCenUtils.IfNullL(ds.ExecuteScalar(sb)) == fkValue1)
                    bRet = true;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bRet;
        }
        /// <summary>
        /// Three int conditions, all of which must match the same row.
        /// </summary>
        public static bool ExistsInDB(string table, string fkField1, int fkValue1, string fkField2, int fkValue2, string fkField3, int fkValue3, VNDataStore ds)
        {
            bool bRet = false;

            try
            {
                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.Select(fkField1, table);
                sb.AddEqualCondition(fkField1, fkValue1);
                sb.AddEqualCondition(fkField2, fkValue2);
                sb.AddEqualCondition(fkField3, fkValue3);
                if (MqCenUtils.IfNullL(ds.ExecuteScalar(sb)) == fkValue1)
                    bRet = true;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bRet;
        }
        /// <summary>
        /// Four int conditions; the result is still decided only by comparing with fkValue1.
        /// </summary>
        public static bool ExistsInDB(string table, string fkField1, int fkValue1, string fkField2, int fkValue2, string fkField3, int fkValue3, string fkField4, int fkValue4, VNDataStore ds)
        {
            bool bRet = false;

            try
            {
                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.Select(fkField1, table);
                sb.AddEqualCondition(fkField1, fkValue1);
                sb.AddEqualCondition(fkField2, fkValue2);
                sb.AddEqualCondition(fkField3, fkValue3);
                sb.AddEqualCondition(fkField4, fkValue4);
                if (MqCenUtils.IfNullL(ds.ExecuteScalar(sb)) == fkValue1)
                    bRet = true;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bRet;
        }
        /// <summary>
        /// Four conditions, the third with a string value and the others with int values.
        /// </summary>
        public static bool ExistsInDB(string table, string fkField1, int fkValue1, string fkField2, int fkValue2, string fkField3, string fkValue3, string fkField4, int fkValue4, VNDataStore ds)
        {
            bool bRet = false;
            try
            {
                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.Select(fkField1, table);
                sb.AddEqualCondition(fkField1, fkValue1);
                sb.AddEqualCondition(fkField2, fkValue2);
                sb.AddEqualCondition(fkField3, fkValue3);
                sb.AddEqualCondition(fkField4, fkValue4);
                if (MqCenUtils.IfNullL(ds.ExecuteScalar(sb)) == fkValue1)
                    bRet = true;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bRet;
        }
        /// <summary>
        /// Single condition: true when the table holds any row whose fkField1 equals fkValue1.
        /// </summary>
        public static bool ExistsInDB(string table, string fkField1, int fkValue1, VNDataStore ds)
         {
             bool bRet = false;
             
             try
             {
                 SQLStatementBuilder sb = new SQLStatementBuilder();
                 sb.Select(fkField1,  table);
                 sb.AddEqualCondition(fkField1, fkValue1);
                 if (MqCenUtils.IfNullL(ds.ExecuteScalar(sb)) == fkValue1)
                     bRet = true;
             }
             catch (System.Exception ex)
             {
                 MqEventLog.LogError(ex);
             }
             return bRet;
         }
        /// <summary>
        /// One int condition followed by two string conditions.
        /// </summary>
        public static bool ExistsInDB(string table, string fkField1, int fkValue1, string fkField2, string fkValue2, string fkField3, string fkValue3, VNDataStore ds)
        {
            bool bRet = false;

            try
            {
                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.Select(fkField1, table);
                sb.AddEqualCondition(fkField1, fkValue1);
                sb.AddEqualCondition(fkField2, fkValue2);
                sb.AddEqualCondition(fkField3, fkValue3);
                if (MqCenUtils.IfNullL(ds.ExecuteScalar(sb)) == fkValue1)
                    bRet = true;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bRet;
        }
        /// <summary>
        /// Two int conditions and a string third condition; the order of arguments matches the
        /// order the conditions are added.
        /// </summary>
        public static bool ExistsInDB(string table, string fkField1, int fkValue1, string fkField2, int fkValue2, string fkField3, string fkValue3, VNDataStore ds)
        {
            bool bRet = false;

            try
            {
                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.Select(fkField1, table);
                sb.AddEqualCondition(fkField1, fkValue1);
                sb.AddEqualCondition(fkField2, fkValue2);
                sb.AddEqualCondition(fkField3, fkValue3);
                if (MqCenUtils.IfNullL(ds.ExecuteScalar(sb)) == fkValue1)
                    bRet = true;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bRet;
        }
    }
}
