/*
 * Adds declared fields and lookups to several partial classes, and defines OrganizationCollection,
 * which finds and creates organization accounts in the Users project. The lookups build SQL text
 * with single quotes doubled and take the lowest matching nID. Create writes a record string and
 * passes it to CMqRecordsMgr.Add with URL decoding on.
 */
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class ImportRule
    {
        public object GetFieldValue(int fieldID)
        {
            // Resolves the ID to a Field of the rule's project and delegates to the Field
            // overload.
            return GetFieldValue(Project.Fields.GetField(fieldID));
        }
    }

    public partial class ConfigurationItem
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Configuration = new DeclaredDtsField(25, "Configuration");
            public static readonly DeclaredDtsField ImportAnnotatedFields = new DeclaredDtsField(26, "ImportAnnotatedFields");
        }
    }

    public partial class Asset
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Manufacturer = new DeclaredDtsField(0, "Manufacturer");
            public static readonly DeclaredDtsField Model = new DeclaredDtsField(0, "Model");
            public static readonly DeclaredDtsField Organisational_Unit = new DeclaredDtsField(0, "Organisational_Unit");
        }
    }

    public partial class UserAccount
    {
        public string Name
        {
            get { return MqCenUtils.IfNull(GetFieldValue(Project.Fields.GetField(DtsFields.UserName))); }
        }
    }

    public partial class UserAccountCollection
    {
        /// <summary>The first user (by ID) whose user name, e-mail or external ID is the key; null when there is none</summary>
        public UserAccount FirstWithAnyKey(string key)
        {
            VNProject users = _session.Projects.GetUsersProject();
            Field userName = users.Fields.GetField(UserAccount.DtsFields.UserName);
            // A null key is treated as empty, and quotes are doubled so the key stays one SQL
            // literal: O'Neil becomes 'O''Neil'.
            string value = VNString.SurroundSingleQuote((key ?? "").Replace("'", "''"));
            // A row matches when any of the three columns equals the key; ExecuteScalar takes the
            // first row, so the lowest nID wins.
            int id = MqCenUtils.IfNullL(users.VNDataStores.Get((int)userName.TableDSType).ExecuteScalar("SELECT [nID] FROM " + MqCenUtils.BracketString(userName.Table) + " WHERE "
                + MqCenUtils.BracketString(userName.Name) + " = " + value + " OR [Email_1] = " + value + " OR [ExternalID] = " + value + " ORDER BY [nID]"));
            // Any id not above 0 gives null.
            return id > 0 ? new UserAccount(users, id) : null;
        }
    }

    /// <summary>
    /// OrganizationCollection: the organizations the system is linked to, accounts of the Users project (Category
    /// Organization) whose e-mail is their domain.
    /// </summary>
    public class OrganizationCollection
    {
        private readonly VNProject _users;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _users = session.Projects.GetUsersProject();
        }

        /// <summary>The organization of the e-mail's domain; null when there is none</summary>
        public UserAccount FindFromMemberEmail(string email)
        {
            string domain = VNString.SurroundSingleQuote(email.Substring(email.IndexOf('@') + 1).Replace("'", "''"));
            // Only accounts whose Category is the Organization type are searched, and the lowest
            // nID wins.
            int id = MqCenUtils.IfNullL(_users.MainDataStore.ExecuteScalar("SELECT [nID] FROM " + MqCenUtils.BracketString(_users.MainTable) + " WHERE [Category] = "
                + (int)UserAccount.AccountType.Organization + " AND [Email_1] = " + domain + " ORDER BY [nID]"));
            return id > 0 ? new UserAccount(_users, id) : null;
        }

        /// <summary>Adds the organization's account and returns its ID (0 when it could not be added)</summary>
        public int Create(OrganizationAccount organization)
        {
            // Builds "fieldID=value" pairs joined by ';', with text encoded by PropStringEncode
            // and Category set to the number of the Organization type.
            string info = string.Join(";", UserAccount.DtsFields.UserName.ID + "=" + VNString.PropStringEncode(organization.Name), UserAccount.DtsFields.Full_Name.ID + "=" + VNString.PropStringEncode(organization.Name),
                UserAccount.DtsFields.Email_1.ID + "=" + VNString.PropStringEncode(organization.Email), UserAccount.DtsFields.ExternalID.ID + "=" + VNString.PropStringEncode(organization.ExternalID),
                UserAccount.DtsFields.Category.ID + "=" + (int)UserAccount.AccountType.Organization);
            // Add takes this flag by reference, so it must be a variable.
            bool urlDecode = true;
            // Returns the new record's ID, or 0 when Add fails.
            return _users.MqProject.Record.Add(ref info, ref urlDecode);
        }
    }

    public class OrganizationAccount
    {
        public string Email { get; set; }
        public string ExternalID { get; set; }
        public string Name { get; set; }
    }

    public partial class UserGroup
    {
        public static partial class BuiltinGroups
        {
            public static readonly BuiltinGroup Employees = new BuiltinGroup("Employees");
        }
    }
}
