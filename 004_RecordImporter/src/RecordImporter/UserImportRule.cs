/*
 * Imports user accounts into the users project from a table of source rows, under one import rule.
 * The constructor loads the rule's mappings from external to internal groups. Import then builds
 * the comparison field groups and default values, and turns each row into a semicolon-separated
 * list of fieldID=value pairs. It looks each user up by external ID, and if that fails it matches
 * configured fields in tblUser. A user that is found is updated; otherwise a record is added with
 * extra defaults for new users, and each success puts the user in the mapped groups and the
 * built-in Users group. Counts and log text accumulate on ImpRuleDefinition, and failures are
 * logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using MqUtilsNET;
using CyneZo;
using System.Data;
using MqCenCore;
using System.Linq;
using System.Text;
using static CyneZo.VNDataStore;

namespace RecordImporter
{
    public class UserImportRule : IRecordImporter
    {
        /// <summary>
        /// The constructor fills this once from the mapping table. AddUserToGroup adds each
        /// imported user to every entry in it.
        /// </summary>
        List<MappedUserGroup> _userGroups;
        /// <summary>
        /// This is the users project. When it is null, both the mapping load and Import do nothing.
        /// </summary>
        VNProject _projectTarget;
        MqCensusSessionCore _session;
        const string TBL_MAPPING_GROUP = @"tblImp_MappingGroup";
        public const string TBL_GROUP = @"tblGroup";
        const string FLD_EXTERNAL_GROUP_NAME = "ExternalGroupName";
        public const string FLD_USERS_GROUP = "UsersGroup";
        public const string FLD_INTERNAL_GROUP_NAME = "InternalGroupName";
        const string FLD_GID_AUTHENTICATION = "Authentication";
        /// <summary>
        /// These are groups of fields for the fallback match. Fields within a group are joined with
        /// AND, and the groups are tried in order until one of them finds a user.
        /// GetFieldIDsToCompareUsers fills the list at the start of Import.
        /// </summary>
        List<List<Field>> _fieldIDsToCompare;
        public List<MappedUserGroup> UserGroups { get => _userGroups; set => _userGroups = value; }
        public ImportRule ImpRuleDefinition { get; set; }
        /// <summary>
        /// ImpRuleDefinition and _projectTarget must be set before LoadUserGroupMappingsFromDB
        /// runs, because it reads the rule ID and skips all work when the project is null.
        /// </summary>
        public UserImportRule(MqCensusSessionCore session, ImportRule impRuleDefinition)
        {
            ImpRuleDefinition = impRuleDefinition;
            _session = session;
            _fieldIDsToCompare = new List<List<Field>>();
            _projectTarget = session.Projects.GetUsersProject();
            UserGroups = new List<MappedUserGroup>();
            LoadUserGroupMappingsFromDB();
        }
        void LoadUserGroupMappingsFromDB()
        {
            try
            {
                if (_projectTarget != null)
                {
                    // The mappings live in the settings project's Access store, keyed by the rule
                    // ID in the nID column.
                    VNProject settingsproject = _session.Projects.Get(VNProject.ProjTemplate.vnrpATADataImportSettings2);
                    StringBuilder sql = new StringBuilder();
                    sql.Append(@"SELECT [ExternalGroupName],[InternalGroupName] FROM [tblImp_MappingGroup] ");
                    sql.Append(@" WHERE nID = " + ImpRuleDefinition.ID);
                    MqEventLog.LogInformation(@"GetUserGroups: SQL = " + sql, MqEventLog.EventLogLevel.Verbose);
                    using (DataTable dt = settingsproject.DataStore(DataStoreType.AccessDB).ExecuteQuery(sql.ToString()).Tables[0])
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            MappedUserGroup mappedUserGroup = new MappedUserGroup(this._projectTarget);
                            mappedUserGroup.ExternalName = dr[FLD_EXTERNAL_GROUP_NAME].ToString();
                            // InternalGroupName is converted with IfNullL into InternalID.
                            // GetInternalName then resolves the group name that AddUserToGroup
                            // relies on.
                            mappedUserGroup.InternalID = MqCenUtils.IfNullL(dr[FLD_INTERNAL_GROUP_NAME].ToString());
                            mappedUserGroup.GetInternalName();
                            this.UserGroups.Add(mappedUserGroup);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, which leaves UserGroups holding only the
                // rows read before the failure.
                MqEventLog.LogError(ex);
            }
        }
        public void Import(DataTable records)
        {
            try
            {
                if (_projectTarget != null)
                {
                    VNProject usersProject = _session.Projects.GetUsersProject();
                    VNProject settingsproject = _session.Projects.Get(VNProject.ProjTemplate.vnrpATADataImportSettings2);
                    // This must run before the row loop, because UserExistsButNotLinked reads the
                    // groups it builds.
                    this.GetFieldIDsToCompareUsers(usersProject);
                    // The defaults are computed once and appended to every row's data.
                    string defaultValues = this.DefaultValueToStringIDs(usersProject);
                    StringBuilder sbImportedUser = new StringBuilder(@"Imported Users:" + "\n");
                    StringBuilder sbSynchUser = new StringBuilder(@"Synchronized Users:" + "\n");
                    UserAccountManager userManager = new UserAccountManager(this._session);
                    foreach (DataRow record in records.Rows)
                    {
                        var userToImport = new Rules_Manager.UserInfoToImport(record, ImpRuleDefinition.UniqueFields, ImpRuleDefinition.MappedFields);
                        // The record data is a list of fieldID=value pairs joined by semicolons.
                        // For example, mapped fields 3 and 4 plus default field 9 yield
                        // 3=…;4=…;9=….
                        userToImport.AdditionalData = ToStringIDs(record, usersProject) + ";" + defaultValues;
                        // A full name is composed only when the row has no column named after the
                        // internal Full_Name field. It uses whichever of first, middle and last
                        // name are mapped, and GetFullName formats them.
                        if (!record.ColumnExists(UserAccount.DtsFields.Full_Name.Name))
                        {
                            FieldValueCollection fullName = new FieldValueCollection(usersProject);
                            if (ImpRuleDefinition.MappedFields.Exists(x => x.FieldID == UserAccount.DtsFields.First_Name.ID))
                                fullName.Add(UserAccount.DtsFields.First_Name, record.Get(ImpRuleDefinition.MappedFields.Find(x => x.FieldID == UserAccount.DtsFields.First_Name.ID).ExternalFieldName));
                            if (ImpRuleDefinition.MappedFields.Exists(x => x.FieldID == UserAccount.DtsFields.Middle_Name.ID))
                                fullName.Add(UserAccount.DtsFields.Middle_Name, record.Get(ImpRuleDefinition.MappedFields.Find(x => x.FieldID == UserAccount.DtsFields.Middle_Name.ID).ExternalFieldName));
                            if (ImpRuleDefinition.MappedFields.Exists(x => x.FieldID == UserAccount.DtsFields.Last_Name.ID))
                                fullName.Add(UserAccount.DtsFields.Last_Name, record.Get(ImpRuleDefinition.MappedFields.Find(x => x.FieldID == UserAccount.DtsFields.Last_Name.ID).ExternalFieldName));
                            userToImport.AdditionalData += ";" + UserAccount.DtsFields.Full_Name.ID + "=" + VNString.PropStringEncode(userManager.GetFullName(fullName));
                        }
                        // The import date and time come from two separate reads of the local
                        // clock, written in the current culture's short formats.
                        userToImport.AdditionalData = userToImport.AdditionalData + ";"
                            + UserAccount.DtsFields.Last_Imported_Date.ID + "=" + VNString.PropStringEncode(System.DateTime.Now.ToShortDateString()) + ";"
                            + UserAccount.DtsFields.Last_Imported_Time.ID + "=" + VNString.PropStringEncode(System.DateTime.Now.ToShortTimeString());
                        MqEventLog.LogInformation(@"Data to Import:" + userToImport.AdditionalData, MqEventLog.EventLogLevel.Verbose);
                        MqEventLog.LogWarning(@"Looking for user with tUID " + userToImport.ExternalID, MqEventLog.EventLogLevel.Verbose);
                        // The lookup tries the external ID first and the configured field groups
                        // second. If both return 0, the user is treated as new.
                        UserAccount user = _session.UserAccounts.FirstWithExternalID(userToImport.ExternalID);
                        int userID = 0;
                        if (user == null)
                        {
                            userID = UserExistsButNotLinked(usersProject, record);
                        }
                        else
                        {
                            userID = user.ID;
                        }
                        this.ImpRuleDefinition.Log += "Importing User " + userToImport.UserName + "\r\n";
                        string recordData;
                        bool urlDecode;
                        if (userID > 0)
                        {
                            recordData = userToImport.AdditionalData;
                            int recordID = userID;
                            urlDecode = false;
                            // Update takes both the data and the ID by reference. Only a true
                            // result counts as synchronized and leads to the group membership
                            // calls.
                            if (usersProject.MqProject.Record.Update(ref recordData, ref recordID, ref urlDecode, false))
                            {
                                this.ImpRuleDefinition.Log += "User synchronized with external ID: " + userToImport.ExternalID + "\r\n";
                                AddUserToGroup(userToImport);
                                this.ImpRuleDefinition.TotalSynchronized++;
                                sbSynchUser.Append(userID + @"," + userToImport.UserName + @"," + userToImport.ExternalID + "\n");
                                MqEventLog.LogInformation(@"UserImportRule.ImportRecords User synchronized: " + userToImport.UserName + @", with external ID: " + userToImport.ExternalID + @", Data: " + userToImport.AdditionalData, MqEventLog.EventLogLevel.Verbose);
                            }
                            else
                            {
                                this.ImpRuleDefinition.Errors += 1;
                                MqEventLog.LogWarning(@"UserImportRule.ImportRecords Failed to synchronize user: " + userToImport.UserName + @", with external ID: " + userToImport.ExternalID + @", Data: " + userToImport.AdditionalData, MqEventLog.EventLogLevel.Critical);
                                this.ImpRuleDefinition.Log += "Failed to synchronize user with external ID: " + userToImport.ExternalID + "\r\n\r\n";
                            }
                        }
                        else
                        {
                            // The defaults for new users (State and authentication) are appended
                            // only on this path, so existing users keep their own values when
                            // updated.
                            userToImport.AdditionalData = userToImport.AdditionalData + ";" + GetDefaultValuesOnNew();
                            recordData = userToImport.AdditionalData;
                            urlDecode = false;
                            int newID = usersProject.MqProject.Record.Add(ref recordData, ref urlDecode, false);
                            if (newID > 0) // Record Added
                            {
                                this.ImpRuleDefinition.Log += "User added with external ID: " + userToImport.ExternalID + "\r\n";
                                AddUserToGroup(userToImport);
                                this.ImpRuleDefinition.TotalAdded++;
                                sbImportedUser.Append(newID + @"," + userToImport.UserName + @"," + userToImport.ExternalID + "\n");
                                MqEventLog.LogInformation(@"UserImportRule.ImportRecords User added: " + userToImport.UserName + @", with external ID: " + userToImport.ExternalID + @", Data: " + userToImport.AdditionalData, MqEventLog.EventLogLevel.Verbose);
                            }
                            else //Failed to Add Record
                            {
                                this.ImpRuleDefinition.Errors++;
                                MqEventLog.LogWarning(@"UserImportRule.ImportRecords Failed to add user: " + userToImport.UserName + @", with external ID: " + userToImport.ExternalID + @", Data: " + userToImport.AdditionalData, MqEventLog.EventLogLevel.Critical);
                                this.ImpRuleDefinition.Log += "Failed to add user with external ID: " + userToImport.ExternalID + "\r\n\r\n";
                            }
                        }
                    }
                    // Each summary lists one id,username,externalID line per user. An exception in
                    // any row jumps to the catch below, so the later rows and these summaries are
                    // skipped.
                    MqEventLog.LogInformation("UserImportRule.ImportRecords, " + sbImportedUser.ToString(), MqEventLog.EventLogLevel.Critical);
                    MqEventLog.LogInformation("UserImportRule.ImportRecords, " + sbSynchUser.ToString(), MqEventLog.EventLogLevel.Critical);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Adds the user, by UserName, to each mapped group and then to the built-in Users group.
        /// An exception from any group stops the remaining ones, including Users, and is only
        /// logged.
        /// </summary>
        void AddUserToGroup(Rules_Manager.UserInfoToImport userToImport)
        {
            try
            {
                foreach (MappedUserGroup g in UserGroups)
                {
                    UserGroup group = new UserGroup(this._projectTarget.Session, g.InternalName);
                    group.AddMember(userToImport.UserName);
                    this.ImpRuleDefinition.Log += "User added to group: " + g.InternalName + "\r\n\r\n";
                }
                UserGroup usersGroup = new UserGroup(this._projectTarget.Session, UserGroup.BuiltinGroups.Users.Name);
                usersGroup.AddMember(userToImport.UserName);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(@"AddUserToGroup: " + ex);
            }
        }
        /// <summary>
        /// Builds the suffix for new users. For example, with State as field 12 and Authentication
        /// as field 15, the result is 12=1;15=&lt;ImportAuthType&gt;; and any field that is not
        /// found is left out.
        /// </summary>
        string GetDefaultValuesOnNew()
        {
            string defaultValuesToInsert = "";
            Field typeField = _projectTarget.Fields.GetField("State", true);
            if (typeField != null)
                defaultValuesToInsert = typeField.ID + "=" + 1 + ";";
            Field authField = _projectTarget.Fields.GetField(FLD_GID_AUTHENTICATION, true);
            if (authField != null)
                defaultValuesToInsert = defaultValuesToInsert + authField.ID + "=" + ImpRuleDefinition.ImportAuthType + ";";
            return defaultValuesToInsert;
        }
        /// <summary>
        /// Joins the rule's non-empty defaults as fieldID=value pairs separated by semicolons. For
        /// example, defaults for fields 5 (A), 7 (empty) and 9 (B) give 5=A;9=B. Values are added
        /// as given, without PropStringEncode, and unknown field IDs are logged and skipped.
        /// </summary>
        string DefaultValueToStringIDs(VNProject project)
        {
            string defaultValues = string.Empty;
            try
            {
                foreach (DefaultValueField df in ImpRuleDefinition.DefaultValues)
                {
                    MqEventLog.LogInformation(@"DefaultValueToStringIDs: Getting Field =" + df.FieldID, MqEventLog.EventLogLevel.Verbose);
                    Field field = project.Fields.GetField(df.FieldID);
                    if (field != null)
                    {
                        if (!string.IsNullOrEmpty(df.DefaultValue))
                        {
                            if (defaultValues.Length > 0)
                                defaultValues = defaultValues + ";";
                            defaultValues = defaultValues + field.ID + "=" + df.DefaultValue + "";
                        }
                    }
                    else
                        MqEventLog.LogInformation(@"DefaultValueToStringIDs: The Field =" + df.FieldID + " is null");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return defaultValues;
        }
        /// <summary>
        /// Searches tblUser for an existing user that matches the row, and returns its nID or 0.
        /// </summary>
        int UserExistsButNotLinked(VNProject project, DataRow row)
        {
            int result = 0;
            try
            {
                StringBuilder sbSql = new StringBuilder();
                sbSql.Append(@"SELECT nID FROM tblUser WHERE ");
                // For each group, this builds equality tests on field.Name, using only fields that
                // are mapped, present in the row and non-empty. Single quotes in values are
                // doubled. Fields that fail these checks drop out, so a group may end up matching
                // on fewer fields than were configured.
                foreach (List<Field> fields in _fieldIDsToCompare)
                {
                    StringBuilder sbfields = new StringBuilder();
                    foreach (Field field in fields) //Match
                    {
                        MappedField mappedField = ImpRuleDefinition.MappedFields.Where(x => x.FieldID == field.ID).FirstOrDefault();
                        if (mappedField != null)
                        {
                            if (row.ColumnExists(mappedField.ExternalFieldName))
                            {
                                string value = row[mappedField.ExternalFieldName].ToString();
                                if (!string.IsNullOrEmpty(value))
                                {
                                    if (sbfields.Length > 0)
                                        sbfields.Append(@" AND ");
                                    sbfields.Append(field.Name + @" = '" + value.Replace("'", "''") + "'");
                                }
                            }
                        }
                    }
                    // A group with no usable values is skipped. The first group whose query
                    // returns a positive nID wins: for groups [Email] and [First, Last], the email
                    // test runs first, then both names together.
                    if (sbfields.Length > 0)
                    {
                        int refUserID = MqCenUtils.IfNullL(_projectTarget.DataStore(DataStoreType.MSSQL2000).ExecuteScalar(sbSql.ToString() + sbfields.ToString()));
                        if (refUserID > 0)
                        {
                            result = refUserID;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing query is logged and 0 is returned, so Import adds the row as a new
                // user.
                MqEventLog.LogError(ex);
            }
            return result;
        }
        /// <summary>
        /// Parses a configuration setting into _fieldIDsToCompare. Semicolons separate groups and
        /// commas separate macros within a group, so A,B;C gives the groups [A,B] and [C]. Each
        /// macro is resolved to a field ID; unresolved or unknown ones are dropped, and empty
        /// groups are not added.
        /// </summary>
        void GetFieldIDsToCompareUsers(VNProject usersProject)
        {
            try
            {
                if (usersProject != null)
                {
                    MqRulesNET.MqFieldMacroHelper macroHelper = new MqRulesNET.MqFieldMacroHelper(usersProject, 0);
                    // The setting is read by its numeric ID. If the setting is null, Split throws
                    // and the catch adds no groups, so only the external ID lookup can find
                    // existing users.
                    string list = new ConfigurationItemManager(usersProject.Session).GetSettingValue((ConfigurationItemManager.Setting)418);
                    MqHRITActionExec.MqMacroHelper macroT = new MqHRITActionExec.MqMacroHelper();
                    string sMac = string.Empty;
                    foreach (string str in list.Split(new char[] { ';' }))
                    {
                        List<Field> fields = new List<Field>();
                        // A group without a comma is a single macro. Both branches resolve and add
                        // fields in the same way.
                        if (str.Contains(','))
                        {
                            foreach (string s in str.Split(new char[] { ',' }))
                            {
                                sMac = macroHelper.ResolveMacro(s);
                                MqEventLog.LogInformation(@"GetFieldIDsToCompareUsers:Resolve Macro " + s + "=" + sMac, MqEventLog.EventLogLevel.Verbose);
                                if (!string.IsNullOrEmpty(sMac))
                                {
                                    Field field = usersProject.Fields.GetField(MqCenUtils.IfNullL(sMac));
                                    if (field != null)
                                        fields.Add(field);
                                }
                            }
                        }
                        else
                        {
                            sMac = macroHelper.ResolveMacro(str);
                            MqEventLog.LogInformation(@"GetFieldIDsToCompareUsers:Resolve Macro " + str + "=" + sMac, MqEventLog.EventLogLevel.Verbose);
                            if (!string.IsNullOrEmpty(sMac))
                            {
                                Field field = usersProject.Fields.GetField(MqCenUtils.IfNullL(sMac));
                                if (field != null)
                                    fields.Add(field);
                            }
                        }
                        if (fields.Count > 0)
                            this._fieldIDsToCompare.Add(fields);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(@"GetFieldIDsToCompareUsers: " + ex);
            }
        }
        /// <summary>
        /// Matches each table column to a rule mapping by case-insensitive name, then emits
        /// fieldID=encoded value pairs in column order, not in mapping order.
        /// </summary>
        string ToStringIDs(DataRow record, VNProject project)
        {
            // The array is sized by the number of mappings. Unfilled slots stay null, and
            // String.Join renders them as empty. So with 3 mappings but only 2 matched columns,
            // the result ends in an extra semicolon.
            string[] strings = new string[ImpRuleDefinition.MappedFields.Count];
            try
            {
                VNString vnString = new VNString();
                int i = 0;
                Field field;
                foreach (DataColumn column in record.Table.Columns)
                {
                    MappedField m = ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.ExternalFieldName.Equals(column.ColumnName, StringComparison.CurrentCultureIgnoreCase));
                    if (m != null)
                    {
                        field = project.Fields.GetField(m.FieldID);
                        if (field != null)
                        {
                            strings[i] = field.ID + "=" + VNString.PropStringEncode(record[column.ColumnName].ToString());
                            i++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If an exception occurs, the pairs built so far are still returned.
                MqEventLog.LogError(@"ToStringIDs:" + ex);
            }
            return String.Join(";", strings);
        }
    }
}
