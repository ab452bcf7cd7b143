/*
 * Wraps a CMqDataStore so callers can run SQL over OleDb with the store's connection string, fill
 * objects from query rows, count rows and fetch single rows. A VNDataStore is built either around
 * an existing store or from a configuration DataRow whose fields supply the name, location,
 * credentials and type codes. VNDataStoreCollection wraps the stores of a CMqDataStoreCollection
 * and looks them up by the integer of their DataStoreType. VNDataTable wraps a DataTable: it
 * deletes rows that match rows in another table or an ADO XML file, and it converts rows to a
 * disconnected ADODB Recordset for saving as ADO XML, or to JSON. Query methods open and close
 * their own connection per call and log failures instead of throwing, so callers see null, 0 or an
 * empty DataSet.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;//for list
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using MqDBTools404;
using MqUtilsNET;


namespace CyneZo
{
    using ADODB;





  public class VNDataStore 
  {
    /// <summary>
    /// Set by either constructor. If the DataRow constructor fails inside CreateInstance it stays
    /// null; if it fails later it holds a store that Initialize did not finish, because the
    /// exception is only logged.
    /// </summary>
    MqDBTools404.CMqDataStore _oMQDataStore = null;
    public MqDBTools404.CMqDataStore MQDataStore
    {
      get
      {
        return _oMQDataStore;
      }
    }
    public VNDataStore(MqDBTools404.CMqDataStore oMQDataStore)
    {
      _oMQDataStore = oMQDataStore;
    }
    /// <summary>
    /// Builds the store from a configuration row. The security field holds a name and an encrypted
    /// password separated by ':', so "sa:XYZ" gives authName "sa" and the password Decrypt("XYZ"),
    /// while a value with no colon leaves the password empty.
    /// </summary>
    public VNDataStore(System.Data.DataRow rowDSInfo) 
    {
      try
      {
        Type typeforCMqDataStore = typeof(CMqDataStore);

        _oMQDataStore = (CMqDataStore) Activator.CreateInstance(typeforCMqDataStore);
  
        string dsName = VNDataRow.Get(rowDSInfo,FIELD_NAME);
        string location = VNDataRow.Get(rowDSInfo,FIELD_LOCATION);
        string[] authInfo = VNDataRow.Get(rowDSInfo, FIELD_SECURITY_ACCESS).Split(SECURITY_ACCESS_SEPARATOR);
        string authName = authInfo[0];
        string authPassword = "";
        if (authInfo.Length > 1)
        {
          authPassword = MqUtilsNET.MqCenUtils.Decrypt(authInfo[1]);
        }

        // The stored integers are cast directly to the library's enums.
        int dsType = VNDataRow.GetL(rowDSInfo, FIELD_DS_TYPE);
        int providerType = VNDataRow.GetL(rowDSInfo, FIELD_PROVIDER_TYPE);
        cenDataStoreType dataStoreType = (cenDataStoreType)dsType;
        cenProviderType prtype = (cenProviderType)providerType;
        string additionalConnString = null;
        
        // Initialize takes every argument by ref. The alternate connection settings below are
        // applied only after it returns.
        _oMQDataStore.Initialize(ref dsName, ref location, ref dataStoreType, ref prtype, ref authName, ref authPassword, ref additionalConnString);

        _oMQDataStore.AltConnString = VNDataRow.Get(rowDSInfo, FIELD_ALT_CONN_STRING);
        _oMQDataStore.AltConnStringOperation = (cenConnectionOperation)VNDataRow.GetL(rowDSInfo, FIELD_ALT_CONN_STRING_OPERATION);
      }
      catch(Exception e) 
      {
        MqEventLog.LogError(e);
      }
    }

    #region Database Methods

    public object ExecuteScalar(SQLStatementBuilder sql)
    {
      return this.ExecuteScalar(sql.ToString());
    }

    /// <summary>
    /// Opens a fresh connection for each call and returns the first column of the first row. On any
    /// error it logs and returns null, the same value a query with no rows yields.
    /// </summary>
    public object ExecuteScalar(string SQLQuery)
    {
      OleDbConnection oConnection = new OleDbConnection(this._oMQDataStore.ConnectionString());
      object scalarObject = null;

      try
      {
        oConnection.Open();

        MqEventLog.LogInformation("VNDataStore.ExecuteScalar, executing query: [" + SQLQuery + "] on " + this._oMQDataStore.DataStoreName, MqEventLog.EventLogLevel.Debug);

        OleDbCommand oCommand = new OleDbCommand(SQLQuery, oConnection);
        scalarObject = oCommand.ExecuteScalar();
      }
      catch (Exception exc)
      {
        MqEventLog.LogError("VNDataStore.ExecuteScalar, Error executing query: [" + SQLQuery + "] on " + this._oMQDataStore.DataStoreName);
        MqEventLog.LogError(exc);
      }
      finally
      {
        // Runs whether or not Open succeeded, so the connection is released on every path.
        oConnection.Close();
        oConnection.Dispose();
      }
      return scalarObject;
    }

    public int ExecuteNonQuery(SQLStatementBuilder sql)
    {
      return this.ExecuteNonQuery(sql.ToString());
    }

    /// <summary>
    /// Returns the provider's affected-row count, or 0 when the command fails.
    /// </summary>
    public int ExecuteNonQuery(string SQLQuery)
    {
      OleDbConnection oConnection = new OleDbConnection(this._oMQDataStore.ConnectionString());
      int recordsAffected = 0;

      try
      {
        oConnection.Open();

        MqEventLog.LogInformation("VNDataStore.ExecuteNonQuery, executing query: [" + SQLQuery + "] on " + this._oMQDataStore.DataStoreName, MqEventLog.EventLogLevel.Debug);

        OleDbCommand oCommand = new OleDbCommand(SQLQuery, oConnection);
        recordsAffected = oCommand.ExecuteNonQuery();
      }
      catch (Exception exc)
      {
        MqEventLog.LogError("VNDataStore.ExecuteNonQuery, Error executing query: [" + SQLQuery + "] on " + this._oMQDataStore.DataStoreName);
        MqEventLog.LogError(exc);
      }
      finally
      {
        oConnection.Close();
        oConnection.Dispose();
      }
      return recordsAffected;
    }

    public DataSet ExecuteQuery(SQLStatementBuilder sql)
    {
      return this.ExecuteQuery(sql.ToString());
    }

    public DataSet ExecuteQuery(string SQLQuery)
    {
      return this.ExecuteQuery(SQLQuery, true);
    }
    /// <summary>
    /// With logErrors false a failure is silent. A failed query returns a DataSet with no tables
    /// rather than null, which is why callers test Tables.Count.
    /// </summary>
    public DataSet ExecuteQuery(string SQLQuery, bool logErrors)
    {
      OleDbConnection oConnection = new OleDbConnection(this._oMQDataStore.ConnectionString());
      OleDbDataAdapter adapter = new OleDbDataAdapter(SQLQuery, oConnection);
      DataSet returnDataSet = new DataSet();
      try
      {
        // Opened explicitly so Fill leaves the connection open, and the finally block owns closing
        // it.
        oConnection.Open();

        adapter.Fill(returnDataSet);
      }
      catch (Exception exc)
      {
        if(logErrors)
        {
          MqEventLog.LogError("VNDataStore, Error executing query: [" + SQLQuery + "] on " + this._oMQDataStore.DataStoreName);
          MqEventLog.LogError(exc);
        }
      }
      finally
      {
        oConnection.Close();
        oConnection.Dispose();
      }
      oConnection.Close();
      return returnDataSet;
    }

    //gets a delimited list of values from a supplied query
    //the first column of the query results rows provides the list values
    //i.e. query select fieldLookupCode from lookup for retProductTypes
    //Values: 1,2,3,8,9
    //Result: 1,2,3,8,9
    public string ExecuteScalarList(string sSQL, string sValDelimiter, string sValWrapChar)
    {
      // Only the first result table is used. A failed query also gives no tables, so it returns
      // null too.
      DataSet rsValues = this.ExecuteQuery(sSQL);
      if (rsValues.Tables.Count == 0)
      {
        return null;
      }
      string sList = VNDataSet.ToCSV(rsValues.Tables[0], false, sValDelimiter, "", sValWrapChar);
      // Strips one trailing delimiter: with "," the text "1,2,3," becomes "1,2,3".
      return sList.EndsWith(sValDelimiter) ? sList.Substring(0, sList.Length - sValDelimiter.Length) : sList;
    }

    public int[] Execute_GetIDs(SQLStatement sql)
    {
      return Execute_GetIDs(sql.GetSQL());
    }
    public int[] Execute_GetIDs(SQLStatementBuilder sql)
    {
      return Execute_GetIDs(sql.ToString());
    }
    /// <summary>
    /// Reads the first column of each row through IfNullL. Returns null, not an empty array, when
    /// the query fails or yields no rows.
    /// </summary>
    private int[] Execute_GetIDs(string sql)
    {
      DataSet rsData = ExecuteQuery(sql);
      int[] vIDs = null;
      if(rsData.Tables.Count>0 && rsData.Tables[0].Rows.Count>0)
      {
        vIDs = new int[rsData.Tables[0].Rows.Count];

        int ix =0;
        foreach(DataRow oRow  in rsData.Tables[0].Rows)  
        {
          vIDs[ix] = MqCenUtils.IfNullL(oRow[0]);
          ix++;
        }
      }
      return vIDs;
    }


    #endregion

    #region Properties

    public int ProviderType
    {
      get
      {
        return (int)_oMQDataStore.GeneralProviderType;
      }
    }

    /// <summary>
    /// This cast DataStoreType is the key VNDataStoreCollection.Get compares against.
    /// </summary>
    public int ID
    {
      get
      {
        return (int)_oMQDataStore.DataStoreType;
      }
    }

    public String DatabaseName
    {
      get
      {
        return this._oMQDataStore.DataStoreName;
      }
    }
    public String Server
    {
      get
      {
        return this._oMQDataStore.Location;
      }
    }

    /// <summary>
    /// A Server of "srv1" and a DatabaseName of "db" give "srv1.db".
    /// </summary>
    public String DatabaseFullName
    {
      get
      {
        return this.Server + "." + this.DatabaseName;
      }
    }

    /// <summary>
    /// Asks the wrapped store for its ADO connection with the ensure-open option, passed by ref as
    /// its signature needs.
    /// </summary>
    public ADODB.Connection GetADOConnection()
    {
      cenDSConnectionReturnEnum ConnRetval = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
      return this._oMQDataStore.GetConnection(ref ConnRetval);
    }
    #endregion
    
    #region Load Methods
        
        /// <summary>
        /// Creates one new T per result row and appends it to the caller's list; items already in
        /// the list are kept. A null sql does nothing. If the query failed, Tables[0] throws on the
        /// empty DataSet and the exception is only logged, leaving the list unchanged.
        /// </summary>
        public void Load<T>(SQLStatementBuilder sql,List<T> list) where T:IDataLoadable,new()
        {
            try
            {
                if (sql != null)
                {
                    MqEventLog.LogInformation("VNDataStore.Load, loading items of type " + typeof(T).ToString() + " into a list using sql: " + sql.ToString(), MqEventLog.EventLogLevel.Debug);
                    using (var rsInfo = this.ExecuteQuery(sql))
                    {
                        if (rsInfo.Tables[0].Rows.Count > 0)
                        {
                            foreach (DataRow row in rsInfo.Tables[0].Rows)
                            {
                                T item = new T();
                                item.Load(row);
                                list.Add(item);
                            }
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
        /// Fills the given object from the first row only. Returns true only when a row was found
        /// and Load did not throw.
        /// </summary>
        public bool Load<T>(SQLStatementBuilder sql,T objectToLoad) where T : IDataLoadable
        {
            bool retval = false;
            try
            {
                if (sql != null && objectToLoad != null)
                {
                    using (var rsInfo = this.ExecuteQuery(sql))
                    {
                        if (rsInfo.Tables[0].Rows.Count > 0)
                        {
                            DataRow row = rsInfo.Tables[0].Rows[0];
                            objectToLoad.Load(row);
                            retval = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retval;
        }
    #endregion

    #region DatabaseHelper Methods

    public DBTable GetTable(string tableName)
    {
      return new DBTable(this, tableName);
    }

    /// <summary>
    /// A DISTINCT select (matched case-insensitively with a trailing space) or a GROUP BY would
    /// make a wrapped COUNT give the wrong figure. Those statements are run in full and their rows
    /// counted; others run the statement from GetCountSQL as a scalar.
    /// </summary>
    public int GetCount(SQLStatement sql)
    {
      int cnt = 0;
      //do a query if distinct is part of the query
      if (sql.Select.IndexOf("DISTINCT ",StringComparison.InvariantCultureIgnoreCase) >=0 || !string.IsNullOrEmpty(sql.GroupBy))
      {
        cnt = GetRowCount(sql);
      }
      else
      {
        SQLStatement countSQL = sql.GetCountSQL();
        cnt = MqCenUtils.IfNullL(this.ExecuteScalar(countSQL.GetSQL()));
      }
      return cnt;
    }

    /// <summary>
    /// Fetches every row just to count them; a failed query counts as 0.
    /// </summary>
    public int GetRowCount(SQLStatement sql)
    {
      int cnt = 0;
      DataSet rs = this.ExecuteQuery(sql.GetSQL());
      if (rs != null && rs.Tables.Count > 0)
      {
        cnt = rs.Tables[0].Rows.Count;
      }
      return cnt;
    }


    /// <summary>
    /// Returns a wrapper for the first row, or null when the query fails or returns nothing.
    /// </summary>
    public VNDataRow GetRow(SQLStatement sql)
    {
      VNDataRow oRow = null;
      
      DataSet rs = this.ExecuteQuery(sql.GetSQL());
      if (rs != null && rs.Tables.Count > 0 && rs.Tables[0].Rows.Count > 0)
      {
        oRow = new VNDataRow(rs.Tables[0].Rows[0]);
      }
      return oRow;
    }


    #endregion

    /// <summary>
    /// Column names read from the configuration row by the DataRow constructor.
    /// </summary>
    const string FIELD_NAME = "tName";

    const string FIELD_LOCATION = "tLocation";

    const string FIELD_PROVIDER_TYPE = "nProviderType";
    const string FIELD_DS_TYPE = "nDSType";

    const string FIELD_ALT_CONN_STRING = "tAltConnString";
    const string FIELD_ALT_CONN_STRING_OPERATION = "nAltConnStringOperation";


    const string FIELD_SECURITY_ACCESS = "tSecurityAccess";
    /// <summary>
    /// Separates the user name from the encrypted password in the security access field.
    /// </summary>
    const char SECURITY_ACCESS_SEPARATOR = ':';

    /// <summary>
    /// Values up to cenSystemDB are single bits, but several later ones are not (2048 to 2051 are
    /// consecutive), and Users, dstWeb, AccessDB, MSSQL2000 and DTERR repeat other members' values.
    /// The AccessDB and MSSQL2000 names share the cenDat value.
    /// </summary>
    public enum DataStoreType : int
    {
      cenClientDB = 1,
      cenAdmin = 2,
      cenLibrary = 4,
      cenLicenses = 8,
      cenUsers = 16,
      cenDat = 32,
      cenDef = 64,
      cenUsr = 128,
      cenWeb = 256,
      cenSystemDB = 512,
      cenAssetsDat = 2048,
      cenDiscAppsDat = 2049,
      anyOrVAM = 2050,
      cenInstallationsDat = 2051,
      cenLicensesDat = 16385,
      cenPurchasesDat = 8194, 
      cenSecuredDB = 65536, 
      cenAuth = 131072,
      None = 0,
      Users = cenUsers,
      dstWeb = cenWeb,
      AccessDB = cenDat,
      MSSQL2000 = cenDat,
      DTERR = cenDef
    }

    /// <summary>
    /// Lets Get(VNDataStoreEnum) look a store up by the same integer as DataStoreType.
    /// </summary>
    public enum VNDataStoreEnum : int
    {
      vncensusdevelopment = DataStoreType.cenDef
    }
  }

  public class VNDataStoreCollection : IEnumerable
  {
        List<VNDataStore> _dataStores = null;
        /// <summary>
        /// The list is created first, so after a failure the collection holds the stores wrapped so
        /// far and is never null.
        /// </summary>
        public VNDataStoreCollection(CMqDataStoreCollection mqDataStores) 
        {
            try
            {
              _dataStores = new List<VNDataStore>();

              int ix = 0;
              Array vDS = (Array)mqDataStores.ItemsArray();
              // Each key step takes the store at the same position in ItemsArray(), so the two
              // arrays must have matching order and length.
              foreach (int vID in (Array)mqDataStores.Keys())
              {
                  //create wrapper for mqdatastore
                  CMqDataStore oMQDS = (CMqDataStore)vDS.GetValue(ix);
                  VNDataStore dataStore = new VNDataStore(oMQDS);
                  _dataStores.Add(dataStore);
                  ix++;
              }
              
            }
            catch(Exception ex)
            {
              MqEventLog.LogWarning(ex);
            }
        }

    /// <summary>
    /// Returns the first store in collection order whose ID matches, so a duplicate ID resolves to
    /// the earlier store. On a miss it logs the caller's stack and the ID, then returns null.
    /// </summary>
    public VNDataStore Get(int dataStoreID)
    {
      VNDataStore returnValue  = (from dataStore in _dataStores
                                 where dataStore.ID == dataStoreID
                                 select dataStore).FirstOrDefault<VNDataStore>();
      if(returnValue == null)
      {
        StackTrace t = new StackTrace();
        MqEventLog.LogWarning("VNDataStoreCollection.Get, Stack:" + t);
        MqEventLog.LogWarning("VNDataStoreCollection.Get, No datastore found for id:" + dataStoreID);
      }
      return returnValue;
    }

    public VNDataStore Get(VNDataStore.VNDataStoreEnum dataStore)
    {
      return Get((int)dataStore);
    }

    public IEnumerator GetEnumerator()
    {
      return _dataStores.GetEnumerator();
    }
    
    public int Count
    {
      get
      {
        return _dataStores.Count;
      }
    }
    /// <summary>
    /// Applies the caller's predicate in collection order and returns the first match or null.
    /// </summary>
    public VNDataStore FirstOrDefault(Func<VNDataStore,bool> predicate)
    {
      return (from dataStore in _dataStores
              select dataStore).FirstOrDefault<VNDataStore>(predicate);
    }
  }


  public class VNDataTable
  {
    public System.Data.DataTable Table = null;
    
    public VNDataTable(DataTable table)
    {
      Table = table;
    }

    /// <summary>
    /// Builds a DataTable.Select filter from the field passed through BracketString, "=" and the
    /// value passed through SurroundSingleQuote. Returns the first match, or null when none match.
    /// </summary>
    public System.Data.DataRow GetRow(string uniqueField,string uniqueValue)
    {
      System.Data.DataRow retval = null;
      System.Data.DataRow[] matchingRows = Table.Select(MqCenUtils.BracketString(uniqueField) + "=" + MqUtilsNET.VNString.SurroundSingleQuote(uniqueValue));
      if(matchingRows != null && matchingRows.Count()>0)
      {
        retval = matchingRows[0];
      }
      return retval;
    }
    /// <summary>
    /// Compares every row of this table with compareToTable by uniqueField, ignoring
    /// excludeColumns, and deletes rows that are the same.
    /// </summary>
    public void CompareAndRemoveUnchanged(DataTable compareToTable,string uniqueField
      , string[] excludeColumns
      ,out TableComparisonResults comparisonResults)
    {
      comparisonResults = new TableComparisonResults();
      int startingRows = 0;
      try
      {
        startingRows = Table.Rows.Count;
        // Delete removes rows in the Added state from the collection at once, so walking from the
        // end keeps the remaining indices valid.
        for (int ix = startingRows - 1; ix >= 0; ix--)
        {
          this.CompareAndProcessRow(Table.Rows[ix], compareToTable
            , uniqueField
            , excludeColumns
            , ref comparisonResults);
        }
        // Commits the deletions, so rows marked deleted leave the table and the survivors become
        // Unchanged.
        Table.AcceptChanges();
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

    /// <summary>
    /// Compares only the listed IDs. Empty IDs and IDs with no row in this table are skipped and
    /// are not reported as not found. With a null or empty list nothing is compared and
    /// AcceptChanges is not called.
    /// </summary>
    public void CompareAndRemoveUnchanged(DataTable compareToTable
      ,List<string> rowIDsToCompare
      ,string uniqueField
      , string[] excludeColumns
      ,out TableComparisonResults comparisonResults)
    {
      comparisonResults = new TableComparisonResults();
      try
      {
        if (rowIDsToCompare != null && rowIDsToCompare.Count > 0)
        {
          foreach (string id in rowIDsToCompare)
          {
            if (!string.IsNullOrEmpty(id))
            {
              DataRow rowToCompare = GetRow(uniqueField, id);
              if (rowToCompare != null)
              {
                MqEventLog.LogInformation("VNDataTable.CompareAndRemoveUnchanged Rows only, Checking specific rows, found:" + id, MqEventLog.EventLogLevel.Debug);
                this.CompareAndProcessRow(rowToCompare, compareToTable
                  , uniqueField
                  , excludeColumns
                  , ref comparisonResults);
              }
            }
          }
          Table.AcceptChanges();
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

    /// <summary>
    /// Same deletes the row, NotFound records its unique value, Different adds one to ChangedCount;
    /// the changed row itself is kept.
    /// </summary>
    private void CompareAndProcessRow(DataRow row
      , DataTable compareToTable
      , string uniqueField
      , string[] excludeColumns
      , ref TableComparisonResults comparisonResults
      )
    {
      try
      {
        if (row != null)
        {
          ComparisonResults rslt = VNDataRow.IsChangedInTable(row, compareToTable, uniqueField, excludeColumns);
          switch (rslt)
          {
              
            case ComparisonResults.Same:
              row.Delete();
              break;
            case ComparisonResults.NotFound:
              comparisonResults.IDsNotFound.Add(VNDataRow.Get(row, uniqueField));
              break;
            case ComparisonResults.Different:
              comparisonResults.ChangedCount++;
              break;
          }

        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

    /// <summary>
    /// Loads the file with XMLADOFileToDataSet and compares against its first table. A missing file
    /// leaves the results as constructed. If loading returns null, the caller's ID list itself is
    /// reported as not found.
    /// </summary>
    public void CompareAndRemoveUnchanged(string fileToCompareTo
      ,List<string> rowIDsToCompare
      ,string uniqueField
      , string[] excludeColumns
      ,out TableComparisonResults comparisonResults )
    {
      comparisonResults = new TableComparisonResults();
      MqEventLog.LogInformation("VNDataTable.CompareAndRemoveUnchanged File, Checking in the data of file:" + fileToCompareTo, MqEventLog.EventLogLevel.Debug);
      if (!string.IsNullOrEmpty(fileToCompareTo) && File.Exists(fileToCompareTo))
      {
        DataSet dsToCompare = MqUtilsNET.XML.XMLADOFileToDataSet(fileToCompareTo);
        if (dsToCompare != null)
        {
          this.CompareAndRemoveUnchanged(dsToCompare.Tables[0],rowIDsToCompare
            , uniqueField
            , excludeColumns
            , out comparisonResults);
        }
        else
        {
          comparisonResults.IDsNotFound = rowIDsToCompare;
        }
      }
    }


    /// <summary>
    /// Searches the files in order, narrowing the ID list after each file. Say IDs {a,b,c}: if the
    /// first file holds a, then a's row is compared and deleted or counted, and only {b,c} are
    /// looked for in the next file. IDs with no row in this table drop out at the first file read.
    /// ChangedCount is summed over the files, but IDsNotFound is replaced each time, so it ends as
    /// the last file's remainder.
    /// </summary>
    public void SearchRowsInFiles(string[] filesToSearchIn,List<string> rowIDsToSearch
      ,string uniqueField
      ,string[] excludeColumns
      ,ref TableComparisonResults comparisonResultsOfSearches)
    {
      if (rowIDsToSearch.Count > 0)
      {
        //get it from file
        foreach (string infoFilePath in filesToSearchIn)
        {
          if (!string.IsNullOrEmpty(infoFilePath) && File.Exists(infoFilePath))
          {
            TableComparisonResults compResults;
            this.CompareAndRemoveUnchanged(infoFilePath, rowIDsToSearch
              , uniqueField
              , excludeColumns
              , out compResults);
            comparisonResultsOfSearches.ChangedCount+= compResults.ChangedCount;
            comparisonResultsOfSearches.IDsNotFound = rowIDsToSearch = compResults.IDsNotFound;

            if(compResults.IDsNotFound.Count==0)
            {
              MqEventLog.LogInformation("VNDataTable.SearchRowsInFiles, \nExiting search after file: " + infoFilePath + " because all the rows were found ", MqEventLog.EventLogLevel.Debug);
              // All requested rows have been matched, so later files are not opened.
              break;
            }
          }
        }
      }
      return;
    }


    public ADODB.Recordset ConvertToRecordset()
    {
      return ConvertToRecordset(null,null,"","");
    }

    /// <summary>
    /// Returns null when the table is null or empty. A failure on one row is logged, and the loop
    /// goes on with the next row.
    /// </summary>
    public ADODB.Recordset ConvertToRecordset(string[] additionalFields
      ,string[] mergeToSID
      ,string tSIDFieldName
      ,string tSIDFieldsDelimiter)
    {
      ADODB.Recordset recordset = null;
      try
      {
        if (this.Table != null && this.Table.Rows.Count > 0)
        {
          recordset = CreateRSToSave(this.Table.Columns, additionalFields);

          foreach (DataRow row in this.Table.Rows)
          {
            try
            {
              recordset.AddNew(Missing.Value, Missing.Value);
              this.DataRowToRecord(row, recordset);
              // Joins the listed columns' values into tSIDFieldName: values "1" and "2" with "|"
              // give "1|2". The delimiter is added only once the text is non-empty, so "" and "2"
              // give "2". That field must exist in the recordset, as a table column or an
              // additional field.
              if(mergeToSID!=null)
              {
                string tSidValue = "";
                foreach(string oFld in mergeToSID)
                {
                  if (!string.IsNullOrEmpty(tSidValue))
                  {
                    tSidValue += tSIDFieldsDelimiter;
                  }
                  tSidValue += VNDataRow.Get(row, oFld);
                }       
                recordset.Fields[tSIDFieldName].Value = tSidValue;
              }
              recordset.Update(Missing.Value, Missing.Value);
            }
            catch(Exception ex)
            {
              MqEventLog.LogError(ex);
            }
            }
        }
        else
        {
          MqEventLog.LogInformation("VNDataTable.ConvertToRecordset, Empty table ", MqEventLog.EventLogLevel.Debug);
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return recordset;
    }

    /// <summary>
    /// Copies only the columns the recordset has, passing each value through IfNull.
    /// </summary>
    private void DataRowToRecord(DataRow row, Recordset recordset)
    {
      foreach (DataColumn cell in row.Table.Columns)
      {
        if (MqCenUtils.FieldExistsInRec(recordset, cell.ColumnName))
        {
          recordset.Fields[cell.ColumnName].Value = MqCenUtils.IfNull(row[cell.ColumnName]);
        }
      }
    }

    /// <summary>
    /// No active connection and a client cursor make the recordset disconnected. Fields must be
    /// appended before Open, which is why CreateFieldsInRS runs first.
    /// </summary>
    private Recordset CreateRSToSave(DataColumnCollection columns,string[] additionalFields)
    {
      ADODB.Recordset rs = new ADODB.Recordset();
      rs.ActiveConnection = null;
      rs.CursorLocation = ADODB.CursorLocationEnum.adUseClient;
      rs.CursorType = ADODB.CursorTypeEnum.adOpenDynamic;
      rs.LockType = LockTypeEnum.adLockOptimistic;
      this.CreateFieldsInRS(rs, columns,additionalFields);
      rs.Open(System.Type.Missing, System.Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
      return rs;
    }

    /// <summary>
    /// Additional fields are appended before the table's columns. Every field is text of up to 255
    /// characters, whatever the source column type.
    /// </summary>
    private void CreateFieldsInRS(Recordset recordset, DataColumnCollection columns,string[] additionalFields)
    {
      if (additionalFields != null)
      {
        foreach (string fieldName in additionalFields)
        {
          recordset.Fields.Append(fieldName, DataTypeEnum.adVarChar,255, FieldAttributeEnum.adFldUnspecified, System.Type.Missing);
        }
      }
      foreach (DataColumn cell in columns)
      {
        recordset.Fields.Append(cell.ColumnName, DataTypeEnum.adVarChar, 255, FieldAttributeEnum.adFldUnspecified, System.Type.Missing);
      }
    }

    /// <summary>
    /// Saves every row with no extra fields or merged value; an empty table passes a null recordset
    /// on.
    /// </summary>
    public void SaveToADOXML(string filePath)
    {
      Recordset recordset = this.ConvertToRecordset();
      MqUtilsNET.XML.RecordsetToADOXML(recordset, filePath);
    }
    public void SaveToADOXML(string filePath
      ,string[] mergeToSID
      ,string tSIDFieldName
      ,string tSIDFieldsDelimiter)
    {
      Recordset recordset = this.ConvertToRecordset(null,mergeToSID,tSIDFieldName,tSIDFieldsDelimiter);
      MqUtilsNET.XML.RecordsetToADOXML(recordset, filePath);
    }


    /// <summary>
    /// Serializes at most maxRows rows as a list of column-name dictionaries. With maxRows 2, the
    /// check fails after row 0 (ix 0) and breaks after row 1 (ix 1), giving two rows. A maxRows of
    /// 0 or less still emits the first row. Returns "" on error.
    /// </summary>
    public string ToJSON(int maxRows)
    {
      string returnValue = "";
      try
      {
        List<Dictionary<string, object>> oObjs = new List<Dictionary<string, object>>();
        Dictionary<string, object> oObj;
        int ix = 0;
        foreach (DataRow oRow in this.Table.Rows)
        {
          //the JSON serializer needs a dictionary
          oObj = new Dictionary<string, object>();
          foreach (DataColumn oCol in this.Table.Columns)
          {
            oObj.Add(oCol.ColumnName, oRow[oCol]);
          }
          oObjs.Add(oObj);
          if (ix >= maxRows - 1)
          {
            break;
          }
          ix++;
        }

        returnValue = MqUtilsNET.VNString.JSON_Serialize(oObjs);
      }
      catch (Exception exc)
      {
        MqEventLog.LogError(exc);
      }
      return returnValue;
    }


  
  }

}
