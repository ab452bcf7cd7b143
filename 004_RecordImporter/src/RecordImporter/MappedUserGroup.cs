using MqCenCore;
using MqUtilsNET;
using System;
using System.Text;

namespace RecordImporter
{
    public partial class MappedUserGroup
    {
        public MappedUserGroup(VNProject projectUsers)
        {
            _projectUsers = projectUsers;
        }

        /// <summary>
        /// Gets or sets the internal ID.
        /// </summary>
        /// <value>The internal ID.</value>
        public int InternalID { get; set; }

        /// <summary>
        /// Gets or sets the external name.
        /// </summary>
        /// <value>The external name.</value>
        public string ExternalName { get; set; }

        /// <summary>
        /// Gets or sets the internal name.
        /// </summary>
        /// <value>The internal name.</value>
        public string InternalName { get; set; }

        /// <summary>
        /// Gets the internal name.
        /// </summary>
        public void GetInternalName()
        {
            try
            {
                // Without a project, this method does nothing and InternalName is left unchanged.
                if (_projectUsers != null)
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("SELECT [tName] FROM [tblGroup] ");
                    // Set InternalID before calling; with InternalID 7 the query ends "WHERE nID =
                    // 7".
                    sql.Append(" WHERE nID = " + InternalID);

                    InternalName = MqCenUtils.IfNull(_projectUsers.DataStore(CyneZo.VNDataStore.DataStoreType.Users).ExecuteScalar(sql.ToString()));
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the caller gets no exception and
                // InternalName keeps its previous value.
                MqEventLog.LogError("GetInternalName:" + e);
            }
        }
    }
}
