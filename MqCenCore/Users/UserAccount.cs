using System;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// UserAccount: a user of the system, a record of the Users project (table tblUser).
    /// </summary>
    public partial class UserAccount : DtsRecord
    {
        public enum AccountType
        {
            Student = 1,
            Staff = 2,
            Organization = 3
        }

        public static partial class DtsFields
        {
            /// <summary>
            /// Lookups such as GetText match declared fields by these numbers, so changing one
            /// changes the stored field it stands for.
            /// </summary>
            public static readonly DeclaredDtsField UserName = new DeclaredDtsField(1, "UserName");
            public static readonly DeclaredDtsField Full_Name = new DeclaredDtsField(2, "Full_Name");
            public static readonly DeclaredDtsField First_Name = new DeclaredDtsField(3, "First_Name");
            public static readonly DeclaredDtsField Middle_Name = new DeclaredDtsField(4, "Middle_Name");
            public static readonly DeclaredDtsField Last_Name = new DeclaredDtsField(5, "Last_Name");
            public static readonly DeclaredDtsField Email_1 = new DeclaredDtsField(6, "Email_1");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(7, "Location");
            public static readonly DeclaredDtsField Supervisor = new DeclaredDtsField(8, "Supervisor");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(9, "ExternalID");
            public static readonly DeclaredDtsField School = new DeclaredDtsField(10, "School");
            public static readonly DeclaredDtsField Category = new DeclaredDtsField(11, "Category");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(12, "Last_Imported_Date");
            public static readonly DeclaredDtsField Last_Imported_Time = new DeclaredDtsField(13, "Last_Imported_Time");
        }

        public UserAccount(VNProject project, int id) : base(project, id)
        {
        }
    }

    /// <summary>
    /// UserAccountCollection: the user accounts of the session.
    /// </summary>
    public partial class UserAccountCollection
    {
        private readonly MqCensusSessionCore _session;

        public UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The user whose ExternalID is the given one; null when there is none</summary>
        public UserAccount FirstWithExternalID(string externalID)
        {
            VNProject users = _session.Projects.GetUsersProject();
            Field field = users.Fields.GetField(UserAccount.DtsFields.ExternalID);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("nID", field.Table);
            // A null ID is compared as the empty string.
            sql.AddEqualCondition(field.Name, externalID ?? "");
            // Sorted by nID, so when several users share an ExternalID the one with the lowest ID
            // is returned.
            sql.Sort("nID");
            int id = MqCenUtils.IfNullL(users.MainDataStore.ExecuteScalar(sql));
            // An ID of 0 or less is taken as no match.
            return id > 0 ? new UserAccount(users, id) : null;
        }
    }

    /// <summary>
    /// UserAccountManager: the rules of the user accounts of a session.
    /// </summary>
    public partial class UserAccountManager
    {
        private readonly MqCensusSessionCore _session;

        public UserAccountManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The full name of a user from the first, middle and last names among the values: the names given, one space apart</summary>
        public string GetFullName(FieldValueCollection names)
        {
            // The order is first, middle, last; only empty names are dropped, so a name of spaces
            // is kept. Example: "Ann", "" and "Lee" give "Ann Lee".
            return string.Join(" ", new[] { UserAccount.DtsFields.First_Name, UserAccount.DtsFields.Middle_Name, UserAccount.DtsFields.Last_Name }
                .Select(f => names.GetText(f)).Where(n => n.Length > 0));
        }
    }

    public partial class FieldValueCollection
    {
        /// <summary>The value of a field as text; "" when it has none</summary>
        internal string GetText(DeclaredDtsField field)
        {
            // Matched by field ID only; the first match is used.
            return ToText(_values.FirstOrDefault(v => v.Key.ID == field.ID).Value);
        }
    }

    /// <summary>
    /// UserGroup: a group of users (tblGroup of the users data store), whose members are user names (tblGroupMembers).
    /// </summary>
    public partial class UserGroup
    {
        public static partial class BuiltinGroups
        {
            public static readonly BuiltinGroup Users = new BuiltinGroup("Users");
        }

        public class BuiltinGroup
        {
            public BuiltinGroup(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }
        }

        private readonly VNDataStore _store;
        private readonly int _groupID;
        private readonly string _name;

        public UserGroup(MqCensusSessionCore session, string groupName)
        {
            _name = groupName;
            // The group's ID is read once here, so a group added later is not seen by this object.
            _store = session.Projects.GetUsersProject().DataStore(VNDataStore.DataStoreType.Users);
            // 0 when there is no group of that name; AddMember then only logs a warning.
            _groupID = MqCenUtils.IfNullL(_store.ExecuteScalar("SELECT [nID] FROM [tblGroup] WHERE [tName] = " + Quote(groupName)));
        }

        /// <summary>Makes the user a member of the group, unless it is one already</summary>
        public void AddMember(string userName)
        {
            if (_groupID == 0)
            {
                MqEventLog.LogWarning("UserGroup.AddMember, There is no group " + _name);
                return;
            }
            // The count check keeps a second call for the same user from adding a second row.
            if (MqCenUtils.IfNullL(_store.ExecuteScalar("SELECT COUNT(*) FROM [tblGroupMembers] WHERE [nGroupID] = " + _groupID + " AND [tUserName] = " + Quote(userName))) == 0)
                _store.ExecuteNonQuery("INSERT INTO [tblGroupMembers] ([nGroupID], [tUserName]) VALUES (" + _groupID + ", " + Quote(userName) + ")");
        }

        private static string Quote(string value)
        {
            // Quotes are doubled, so a name with an apostrophe stays one SQL literal; null is
            // quoted as an empty string.
            return VNString.SurroundSingleQuote((value ?? "").Replace("'", "''"));
        }
    }

    /// <summary>
    /// VNDataSource: the data stores of the system that a session logs in to.
    /// </summary>
    public partial class VNDataSource
    {
        private readonly MqCensusSessionCore _session;

        internal VNDataSource(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>Logs in to the system's SQL data store of the type: true when it answers</summary>
        public bool LoginSQL(VNDataStore.DataStoreType type)
        {
            try
            {
                // Project 0 gives the system-wide stores, and the store is looked up by the type's
                // number as its ID, so a system store's ID must be the number of its type.
                VNDataStore ds = _session.GetDataStores(0).Get((int)type);
                // No store, or an answer other than 1, gives false; an exception is logged and
                // also gives false.
                return ds != null && MqCenUtils.IfNullL(ds.ExecuteScalar("SELECT 1")) == 1;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }

    public partial class MqCensusSessionCore
    {
        public VNDataSource DataSource
        {
            // A new object on each get; it holds only the session.
            get { return new VNDataSource(this); }
        }

        public UserAccountCollection UserAccounts
        {
            get { return new UserAccountCollection(this); }
        }
    }

    public partial class ProjectCollection
    {
        /// <summary>The Users project; null when the system has none</summary>
        public VNProject GetUsersProject()
        {
            // Goes through Get by template, so a missing Users project is logged as a warning.
            return Get(VNProject.ProjTemplate.Users);
        }
    }
}
