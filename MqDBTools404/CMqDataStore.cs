/*
 * Holds the identity and credentials of one database, set all at once by Initialize, and builds an
 * OLE DB connection string from them, which GetConnection hands to a new ADODB connection.
 * AltConnString, with AltConnStringOperation, can replace the built string or extend it. The
 * collection keeps data stores paired with integer keys in the order they were added, and hands
 * both out as arrays.
 */
using System;
using System.Collections.Generic;

namespace MqDBTools404
{
    // The same numbers as CyneZo's VNDataStore.DataStoreType
    public enum cenDataStoreType
    {
        cenClientDB = 1, cenAdmin = 2, cenLibrary = 4, cenLicenses = 8, cenUsers = 16, cenDat = 32, cenDef = 64,
        /// <summary>
        /// cenAssetsDat to cenInstallationsDat are consecutive numbers (2048 to 2051), not single
        /// bits, so these values can't be combined as flags.
        /// </summary>
        cenUsr = 128, cenWeb = 256, cenSystemDB = 512, cenAssetsDat = 2048, cenDiscAppsDat = 2049, anyOrVAM = 2050,
        cenInstallationsDat = 2051, cenLicensesDat = 16385, cenPurchasesDat = 8194, cenSecuredDB = 65536, cenAuth = 131072
    }

    public enum cenProviderType { cenSQLServer = 0, cenAccess = 1 }

    // How the data store's AltConnString joins the connection string it builds
    public enum cenConnectionOperation { cenConnNone = 0, cenConnReplace = 1, cenConnAppend = 2 }

    public enum cenDSConnectionReturnEnum { cenDSEnsureOpenConnection = 0 }

    /// <summary>
    /// CMqDataStore: one database of the product (name, server, type, provider and credentials) and its OLE DB connection string.
    /// </summary>
    public class CMqDataStore
    {
        private string _user;
        private string _password;
        private string _additionalConnString;

        public string DataStoreName { get; private set; }
        public string Location { get; private set; }
        public cenDataStoreType DataStoreType { get; private set; }
        public cenProviderType GeneralProviderType { get; private set; }
        public string AltConnString { get; set; }
        public cenConnectionOperation AltConnStringOperation { get; set; }

        /// <summary>
        /// Copies every argument into the object and always returns true; the ref parameters are
        /// never written back. Call it before ConnectionString, or the unset parts concatenate as
        /// empty text.
        /// </summary>
        public bool Initialize(ref string name, ref string location, ref cenDataStoreType dataStoreType, ref cenProviderType providerType,
            ref string user, ref string password, ref string additionalConnString)
        {
            DataStoreName = name;
            Location = location;
            DataStoreType = dataStoreType;
            GeneralProviderType = providerType;
            _user = user;
            _password = password;
            _additionalConnString = additionalConnString;
            return true;
        }

        public string ConnectionString()
        {
            // Always uses the SQLOLEDB provider whatever GeneralProviderType holds; e.g. location
            // "srv", name "Db", user "u", password "p" give "Provider=SQLOLEDB;Data
            // Source=srv;Initial Catalog=Db;User ID=u;Password=p".
            string connection = "Provider=SQLOLEDB;Data Source=" + Location + ";Initial Catalog=" + DataStoreName
                + ";User ID=" + _user + ";Password=" + _password;
            if (!String.IsNullOrEmpty(_additionalConnString))
                connection += ";" + _additionalConnString;
            if (!String.IsNullOrEmpty(AltConnString))
            {
                // Replace discards the built string and the additional part; Append adds after the
                // additional part; cenConnNone, or an empty AltConnString, leaves the built string
                // as it is.
                if (AltConnStringOperation == cenConnectionOperation.cenConnReplace)
                    connection = AltConnString;
                else if (AltConnStringOperation == cenConnectionOperation.cenConnAppend)
                    connection += ";" + AltConnString;
            }
            return connection;
        }

        public ADODB.Connection GetConnection(ref cenDSConnectionReturnEnum connectionReturn)
        {
            // connectionReturn is not read; the connection comes back unopened, with only its
            // connection string set.
            return new ADODB.Connection { ConnectionString = ConnectionString() };
        }
    }

    /// <summary>
    /// CMqDataStoreCollection: the data stores of a project, by key.
    /// </summary>
    public class CMqDataStoreCollection
    {
        /// <summary>
        /// Parallel lists: _keys[i] is the key of _items[i]. Add does not check for duplicate keys,
        /// so a repeated key is kept twice.
        /// </summary>
        private readonly List<int> _keys = new List<int>();
        private readonly List<CMqDataStore> _items = new List<CMqDataStore>();

        public void Add(int key, CMqDataStore dataStore)
        {
            _keys.Add(key);
            _items.Add(dataStore);
        }

        public object ItemsArray()
        {
            // Returned in Add order, so this array lines up by index with the one from Keys.
            return _items.ToArray();
        }

        public object Keys()
        {
            return _keys.ToArray();
        }
    }
}
