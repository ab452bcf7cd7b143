/*
 * Builds SQL Server databases from a folder tree of scripts. CreateDBsFromFolder hands each
 * subfolder to CreateDBFromScripts, which reads the database name from DBInfo.ini and creates the
 * database as administrator only when no database of that name exists. It then logs into the new
 * database and runs the Schema scripts before the Data scripts. ExecuteSQLFiles runs each .sql
 * file either whole or split at each insert statement, and ExecuteSQL sends one batch through the
 * shared CMqSQLServer object. Failures are logged and turned into a false result rather than
 * thrown, so callers see only a combined success flag.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// SQLScripter creates databases from folders of SQL scripts. Each folder holds a DBInfo.ini naming the database,
/// a Schema folder and a Data folder. The Data folder holds insert scripts, which can be big files with thousands of rows,
/// so these are run one insert statement at a time.
/// </summary>
namespace CyneZo
{
    [ComVisible(true)]
    public class SQLScripter
    {
        [ComVisible(true)]
        public bool CreateDBsFromFolder(string sFolder, string sSQLServer)
        {
            try
            {
                // Starts true and drops to false on any failed subfolder; the loop keeps going, so
                // one bad folder does not stop the others.
                bool bRet = true;
                // Only immediate subfolders are processed; files directly in sFolder are ignored,
                // and a folder with no subfolders returns true.
                string[] clientFolders = System.IO.Directory.GetDirectories(sFolder);
                foreach (string sInfoFolder in clientFolders)
                {
                    if (!CreateDBFromScripts(sInfoFolder, sSQLServer))
                    {
                        MqUtilsNET.MqEventLog.LogWarning("SQLScripter.CreateDBsFromFolder - failed with folder " + sInfoFolder);
                        bRet = false;
                    }
                }
                return bRet;
            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
                return false;
            }
        }
        private bool CreateDBFromScripts(string sDBInfoFolder, string sSQLServer)
        {
            try
            {
                // Stays false on every path except a finished data run, so a missing ini, an empty
                // name, an existing database or a failed login all return false.
                bool bRet = false;

                string sDBInfoIni = System.IO.Path.Combine(sDBInfoFolder, "DBInfo.ini");
                if (System.IO.File.Exists(sDBInfoIni))
                {
                    MqUtilsNET.VNIniMgr oIni = new MqUtilsNET.VNIniMgr(sDBInfoIni);

                    // An empty Name value skips all work and the method returns false.
                    string sDB = oIni.Read("Name", "DBInfo");
                    string sLogin = "censusapplication";
                    string sPass = CEN_PASSWORD();

                    if (sDB != "")
                    {
                        MqDBTools404.CMqSQLServer oSQL = (MqDBTools404.CMqSQLServer)Activator.CreateInstance(typeof(MqDBTools404.CMqSQLServer));
                        String szCaption = "";
                        bool bUseNetworkAuthentication = true; //there are SQL stored procedures, so needs to use admin permission
                        
                        if (oSQL.LogInSA(ref szCaption, ref sSQLServer, ref bUseNetworkAuthentication))
                        {
                            // Single quotes in the name are doubled so it stays inside the SQL
                            // string literal; the count then chooses between creating the database
                            // and warning.
                            String szSQL = "SELECT COUNT(*) FROM sys.databases WHERE Name='" + sDB.Replace("'", "''") + "'";
                            szCaption = null;
                            // The COM call returns an object; the dynamic cast converts it to int
                            // for the zero test.
                            int iDBCount = (dynamic)oSQL.RunStoredProcedureOneResult(ref szSQL, ref szCaption);
                            if (iDBCount == 0)
                            {
                                MqUtilsNET.MqEventLog.LogInformation("Creating Database " + sDB);
                                // Closing brackets are doubled for the bracketed identifier, e.g.
                                // a name a]b becomes [a]]b].
                                szSQL = "CREATE DATABASE [" + sDB.Replace("]", "]]") + "]";

                                bUseNetworkAuthentication = false; //bug with the DBTools, you have to set to false for create database - but leave the overload
                                int reserved2 = 0, reserved3 = 0;
                                if (oSQL.RunStoredProcedureNoResults(ref szSQL, ref bUseNetworkAuthentication, ref reserved2, ref reserved3))
                                {
                                    //super setting that is needed - otherwise we can't connect to the DB!!! SQL express on IIS issue
                                    try
                                    {
                                        szSQL = "ALTER DATABASE [" + sDB.Replace("]", "]]") + "] SET AUTO_CLOSE OFF";
                                        bUseNetworkAuthentication = false;
                                        reserved3 = 0;
                                        reserved2 = 0;
                                        oSQL.RunStoredProcedureNoResults(ref szSQL, ref bUseNetworkAuthentication, ref reserved3, ref reserved2);
                                    }
                                    catch (Exception)
                                    {
                                        // A failure here only logs a warning; the creation still
                                        // counts and the scripts still run.
                                        MqUtilsNET.MqEventLog.LogWarning("Unable to set Auto Close to off for " + sDB);
                                    }
                                    // Reconnects as the application login against the new
                                    // database, so the scripts below run inside it rather than in
                                    // the administrator session.
                                    if (oSQL.LogIn(ref sLogin, ref sPass, ref sDB, ref sSQLServer))
                                    {
                                        string sSchemaFolder = System.IO.Path.Combine(sDBInfoFolder, "Schema");
                                        string sDataFolder = System.IO.Path.Combine(sDBInfoFolder, "Data");

                                        // Both folders must exist; if either is missing nothing
                                        // runs and false is returned, though the database has
                                        // already been created.
                                        if (System.IO.Directory.Exists(sSchemaFolder) && System.IO.Directory.Exists(sDataFolder))
                                        {
                                            // Schema runs first so the tables exist before any
                                            // insert; data runs only if every schema file
                                            // succeeded.
                                            if(ExecuteSQLFiles(sSchemaFolder, oSQL, false))
                                            {
                                                bRet = ExecuteSQLFiles(sDataFolder, oSQL, true); //datafolder can have big files of sql insert, which hangs, so need to execute line by line
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                MqUtilsNET.MqEventLog.LogWarning("CreateDBFromScripts - " + sDB + " not created because it already exists on server " + sSQLServer);
                            }
                        }
                    }
                }
                else
                {
                    MqUtilsNET.MqEventLog.LogWarning("Unable to create DB, " + sDBInfoIni + " doesn't exist");
                }

                return bRet;
            }

            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
                return false;
            }

        }
        private bool ExecuteSQLFiles(string sFolder, MqDBTools404.CMqSQLServer oSQLSvr, bool bRunSingleLine)
        {
            try
            {
                bool bRet = true;
                // Files run in the order Directory.GetFiles returns them; this code does not sort
                // them.
                string[] sqlFiles = System.IO.Directory.GetFiles(sFolder, "*.sql");
                foreach (string sSQLFile in sqlFiles)
                {
                    string sSQL = System.IO.File.ReadAllText(sSQLFile);
                    // iStart is one past the start of the current chunk, so the first chunk begins
                    // at index 0; the loop stops once iStart takes the -1 that IndexOf returns
                    // after the last insert.
                    int iStart = 1, iNextStart = 0;

                    string sSubSQL = "";
                    // An empty file runs nothing and does not change the result.
                    if (sSQL != "")
                    {
                        if (bRunSingleLine)
                        {
                            //if it's a data folder of insert statements...need to do these one step at a time
                            while (iStart > 0)
                            {
                                // Searching from iStart + 1 skips the insert the current chunk
                                // begins with, so the next match is the following statement.
                                iNextStart = sSQL.IndexOf("INSERT [dbo].", iStart + 1);
                                if (iNextStart - iStart > 0)
                                {
                                    // Example: for "INSERT [dbo].a;\nINSERT [dbo].b;" the second
                                    // match is at 16, so the first chunk is Substring(0, 15),
                                    // "INSERT [dbo].a;"; the next search finds nothing and the
                                    // last chunk is Substring(15), the newline plus the second
                                    // insert.
                                    sSubSQL = sSQL.Substring(iStart - 1, iNextStart - iStart);
                                }
                                else
                                {
                                    sSubSQL = sSQL.Substring(iStart - 1);
                                }
                                // ExecuteSQL is evaluated before && so every statement still runs
                                // after an earlier failure, while bRet keeps any failure.
                                bRet = ExecuteSQL(sSubSQL, oSQLSvr) && bRet;
                                iStart = iNextStart;
                            }
                        }
                        else
                        {
                            bRet = ExecuteSQL(sSQL, oSQLSvr) && bRet;
                        }
                    }
                }
                return bRet;
            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
                return false;
            }
        }
        private bool ExecuteSQL(string sSQL, MqDBTools404.CMqSQLServer oSQLSvr)
        {
            try
            {
                bool bRet = true;
                // An empty batch is not sent and counts as success.
                if (sSQL != "")
                {
                    try
                    {
                        bool UseNetworkAuthentication = false;
                        int reserved2 = 0, reserved3 = 0;
                        // A false return and a thrown exception are both logged with the statement
                        // text and give false.
                        if (!oSQLSvr.RunStoredProcedureNoResults(ref sSQL, ref UseNetworkAuthentication, ref reserved3, ref reserved2))
                        {
                            MqUtilsNET.MqEventLog.LogWarning("SQLScripter.ExecuteSQLFiles - failed with " + sSQL);
                            bRet = false;
                        }
                    }
                    catch (Exception e)
                    {
                        MqUtilsNET.MqEventLog.LogError(e);
                        MqUtilsNET.MqEventLog.LogWarning("SQLScripter.ExecuteSQLFiles - failed with "+ sSQL);
                        bRet = false;
                    }
                }

                return bRet;
            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
                return false;
            }
        }
        private string CEN_PASSWORD()
        {
            // Returns the fixed string that CreateDBFromScripts passes to LogIn as the password.
            string sRetval = "<SQL_LOGIN_PASSWORD>";
            try
            {
               
                return sRetval;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return sRetval;
            }
        }
    }
}
