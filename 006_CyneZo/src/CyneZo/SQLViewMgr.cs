/*
 * Creates, checks, drops and recreates views in the dbo schema through the VNDataStore it is
 * given. Existence comes from counting sys.views rows whose object_id matches the bracketed name.
 * Create runs only when that check finds no view. ExistsInDB and Delete log exceptions and swallow
 * them; a failed check reports false. ReCreate uses ExistsInDB after each step to decide its
 * result. Names always pass through EscapeName, which doubles ']' so the name stays inside its
 * brackets.
 */
using System;
using MqUtilsNET;

namespace CyneZo
{
    public class SQLViewMgr
    {
        private const string FLD_OBJECT_ID = "object_id";
        private const string TBL_SYS_VIEWS = "sys.views";
        private VNDataStore _ds;

        public SQLViewMgr(VNDataStore ds)
        {
            _ds = ds;
        }

        public void Create(string viewName, string sqlOfView)
        {
            var bExistsAlready = ExistsInDB(viewName);
            if (!bExistsAlready)
            {
                // The view body is appended as given after AS; any exception from ExecuteScalar is
                // not caught here and goes to the caller.
                var sSQL = "CREATE VIEW [dbo].[" + EscapeName(viewName) + "] AS \n" + sqlOfView;
                _ds.ExecuteScalar(sSQL);
                MqEventLog.LogInformation("SQLViewMgr.Create: Created view:" + viewName);
            }
        }

        /// <summary>
        /// Checks if the view [viewName] exists in database.
        /// </summary>
        public bool ExistsInDB(string viewName)
        {
            var bExists = false;
            try
            {
                // Here the name sits inside an N'...' literal, so single quotes are doubled as
                // well, after ']' has been doubled.
                var sSQL = "SELECT Count(*) FROM sys.views WHERE object_id = OBJECT_ID(N'[dbo].[" + EscapeName(viewName).Replace("'", "''") + "]')";
                var iCount = MqCenUtils.IfNullL(_ds.ExecuteScalar(sSQL));
                if (iCount > 0)
                {
                    bExists = true;
                }

                MqEventLog.LogInformation("SQLViewMgr.ExistsInDB: View:" + viewName + " exists? " + bExists);

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return bExists;
        }

        public void Delete(string viewName)
        {
            try
            {
                var sSQL = "DROP VIEW [dbo].[" + EscapeName(viewName) + "] ";
                _ds.ExecuteNonQuery(sSQL);
                MqEventLog.LogInformation("SQLViewMgr.Delete: view:" + viewName);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

        }

        /// <summary>
        /// Drops the view [viewName] and creates it again; returns false when the old view could not be dropped or the new one is not there.
        /// </summary>
        public bool ReCreate(string viewName, string sqlOfView)
        {
            // Delete swallows its errors, so the existence check that follows is what detects a
            // drop that did not happen.
            Delete(viewName);
            if (ExistsInDB(viewName))
            {
                return false;
            }
            Create(viewName, sqlOfView);
            return ExistsInDB(viewName);
        }

        private static string EscapeName(string viewName)
        {
            // A null name becomes an empty string, so the name can be bracketed without throwing.
            return (viewName ?? "").Replace("]", "]]");
        }
    }
}
