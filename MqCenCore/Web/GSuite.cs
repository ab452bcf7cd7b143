using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class ImportRule
    {
        public object GetFieldValue(int fieldID)
        {
            return GetFieldValue(Project.Fields.GetField(fieldID));
        }
    }

    public partial class ConfigurationItem
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Configuration = new DeclaredDtsField(0, "Configuration");
            public static readonly DeclaredDtsField ImportAnnotatedFields = new DeclaredDtsField(0, "ImportAnnotatedFields");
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
            string value = VNString.SurroundSingleQuote((key ?? "").Replace("'", "''"));
            int id = MqCenUtils.IfNullL(users.VNDataStores.Get((int)userName.TableDSType).ExecuteScalar("SELECT [nID] FROM " + MqCenUtils.BracketString(userName.Table) + " WHERE "
                + MqCenUtils.BracketString(userName.Name) + " = " + value + " OR [Email_1] = " + value + " OR [ExternalID] = " + value + " ORDER BY [nID]"));
            return id > 0 ? new UserAccount(users, id) : null;
        }
    }

    public partial class UserGroup
    {
        public static partial class BuiltinGroups
        {
            public static readonly BuiltinGroup Employees = new BuiltinGroup("Employees");
        }
    }
}
