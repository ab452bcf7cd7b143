using System;
using System.Data.OleDb;

namespace MqDBTools404
{
    /// <summary>
    /// CMqSQLServer: administration of a database server: log in to the server or to one of its databases and run SQL there.
    /// </summary>
    public class CMqSQLServer
    {
        private string _server;
        private string _database;
        private string _login;
        private string _password;
        private bool _useNetworkAuthentication;

        /// <summary>Logs in to the server itself as administrator</summary>
        public bool LogInSA(ref string caption, ref string server, ref bool useNetworkAuthentication)
        {
            _server = server;
            // No database makes Open build a server-level connection string, where only the
            // network authentication choice applies.
            _database = null;
            _useNetworkAuthentication = useNetworkAuthentication;
            return Test();
        }

        /// <summary>Logs in to a database of the server</summary>
        public bool LogIn(ref string login, ref string password, ref string database, ref string server)
        {
            _server = server;
            _database = database;
            _login = login;
            _password = password;
            return Test();
        }

        public object RunStoredProcedureOneResult(ref string sql, ref string caption)
        {
            using (OleDbConnection connection = Open())
            {
                // A new connection for each call, closed once the scalar is read; exceptions reach
                // the caller, unlike RunStoredProcedureNoResults.
                return new OleDbCommand(sql, connection).ExecuteScalar();
            }
        }

        public bool RunStoredProcedureNoResults(ref string sql, ref bool useNetworkAuthentication, ref int reserved1, ref int reserved2)
        {
            try
            {
                using (OleDbConnection connection = Open())
                {
                    new OleDbCommand(sql, connection).ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return false;
            }
        }

        private OleDbConnection Open()
        {
            // With a database, the login and password are used and network authentication is not;
            // without one, SSPI is added only when network authentication is asked for.
            OleDbConnection connection = new OleDbConnection("Provider=SQLOLEDB;Data Source=" + _server
                + (_database == null ? (_useNetworkAuthentication ? ";Integrated Security=SSPI" : "") : ";Initial Catalog=" + _database + ";User ID=" + _login + ";Password=" + _password));
            connection.Open();
            return connection;
        }

        private bool Test()
        {
            try
            {
                // The test connection is opened and closed at once; only whether it opens counts.
                Open().Dispose();
                return true;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}

namespace MqSQL10
{
    /// <summary>
    /// CMqSQLFieldCol: the SQL fields of a query (passed to VNDtsDataReader, which reads none of its members).
    /// </summary>
    public class CMqSQLFieldCol
    {
    }
}
