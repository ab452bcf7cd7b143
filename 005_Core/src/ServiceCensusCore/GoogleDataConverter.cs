/*
 * Turns Google device properties into text values for an import record. IsException marks the
 * properties that get special handling. Convert, given a property, its value and the target ADODB
 * recordset, picks a conversion by property name. The device id is passed through, annotated
 * location and user values are matched against the project, dates are converted, and recent-user
 * emails are joined into one string. Model and organisational unit values are also added to the
 * project's choice tables. Every conversion shares the project, session and import rule given to
 * the constructor, and several helpers catch and log their own errors and return whatever text
 * they already hold.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using CyneZo;
using static MqCenCore.ConfigurationItem.DtsFields;

namespace ServiceCensusCore
{
    public partial class GoogleDataConverter : IDataFieldConverter
    {
        /// <summary>
        /// Project whose locations, fields and choice tables the conversions read and add to.
        /// </summary>
        private VNProject _targetProject;
        /// <summary>
        /// Import rule whose annotated-field ID setting decides whether annotated location and user
        /// values are matched at all.
        /// </summary>
        private ImportRule _importGSuite;

        /// <summary>
        /// Only stores the dependencies and checks none of them. A null project shows up later:
        /// Model and OrgUnitPath processing catch and log the error, and user matching logs a
        /// warning.
        /// </summary>
        public GoogleDataConverter(VNProject targetProject, MqCensusSessionCore session, ImportRule importGSuite)
        {
            _targetProject = targetProject;
            _session = session;
            _importGSuite = importGSuite;
        }

        /// <summary>
        /// True for exactly the property names that Convert has a case for; any other name gives
        /// false.
        /// </summary>
        public bool IsException(PropertyInfo sourcePropInfo)
        {
            bool result = false;
            switch (sourcePropInfo.Name)
            {
                case "DeviceId":
                    result = true;
                    break;
                case "AnnotatedLocation":
                    result = true;
                    break;
                case "AnnotatedUser":
                    result = true;
                    break;
                case "AnnotatedAssetId":
                    result = true;
                    break;
                case "Status":
                    result = true;
                    break;
                case "RecentUsers":
                    result = true;
                    break;
                case "LastEnrollmentTimeRaw":
                    result = true;
                    break;
                case "SupportEndDateRaw":
                    result = true;
                    break;
                case "Model":
                    result = true;
                    break;
                case "OrgUnitPath":
                    result = true;
                    break;
                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Interface entry point. A non-null target of any type other than ADODB Recordset throws
        /// InvalidCastException here, before any conversion starts.
        /// </summary>
        public string Convert(Object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName)
        {
            return Convert(sourceValue, sourcePropInfo, (ADODB.Recordset)targetConvertedValues, ref targetFieldName, out additionalTargetFieldName);
        }

        /// <summary>
        /// targetFieldName is set to the property name (null when the property info is null), and
        /// additionalTargetFieldName is empty unless DeviceId sets it. The result is empty when the
        /// property info or value is null or the name has no case.
        /// </summary>
        private string Convert(Object sourceValue, PropertyInfo sourcePropInfo, ADODB.Recordset targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName)
        {
            string result = "";
            string dateValue = "";

            additionalTargetFieldName = "";
            targetFieldName = sourcePropInfo?.Name;

            if (sourcePropInfo != null)
            {
                if (sourceValue != null)
                {
                    MqEventLog.LogInformation("GoogleDataConverter.Processing property: " + targetFieldName, MqEventLog.EventLogLevel.maximum);
                    switch (targetFieldName)
                    {
                        case "DeviceId":
                            result = sourceValue.ToString();
                            // DeviceId also reports a second target field, tSID, through the out
                            // parameter alongside the same result.
                            additionalTargetFieldName = "tSID";
                            break;
                        case "AnnotatedLocation":
                            result = GetAnnotatedLocation(sourceValue);
                            break;
                        case "AnnotatedUser":
                            result = GetAnnotatedUser(sourceValue);
                            break;
                        case "AnnotatedAssetId":
                            result = GetAnnotatedAssetID(sourceValue);
                            break;
                        case "Status":
                            result = ConvertStatus(sourceValue.ToString());
                            break;
                        case "RecentUsers":
                            result = GetRecentUsers(sourceValue);
                            break;
                        case "LastEnrollmentTimeRaw":
                            dateValue = sourceValue.ToString();
                            // Empty date text leaves the result empty instead of being parsed. A
                            // non-empty value is converted and then formatted with
                            // DateTime.ToString, which uses the current culture.
                            if (!string.IsNullOrEmpty(dateValue))
                            { 
                                result = MqUtilsNET.DataConversion.DateTimeTZuluToDateTime(dateValue).ToString();
                            }
                            break;
                        case "SupportEndDateRaw":
                            dateValue = sourceValue.ToString();
                            if (!string.IsNullOrEmpty(dateValue))
                            {
                                result = MqUtilsNET.DataConversion.DateTimeTZuluToDateTime(dateValue).ToString();
                            }
                            break;
                        case "Model":
                            // The recordset is passed on because model processing also writes the
                            // manufacturer into it.
                            result = ProcessModel(sourceValue.ToString(), targetConvertedValues);
                            break;
                        case "OrgUnitPath":
                            result = ProcessOU(sourceValue.ToString());
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    MqEventLog.LogWarning("GoogleDataConverter.Convert, sourceValue is null for property: " + targetFieldName, MqEventLog.EventLogLevel.maximum);
                }
            }
            else
            {
                MqEventLog.LogWarning("GoogleDataConverter.Convert, The source Property Info is null");
            }

            return result;
        }

        private string GetAnnotatedLocation(object sourceValue)
        {
            string result = "";

            // Matching runs only when the import rule's ID field reads as 1; any other value gives
            // an empty result.
            bool bSearchByID = MqCenUtils.IfNullL(_importGSuite.GetFieldValue(ImportAnnotatedFields.ID)) == 1;
            if (bSearchByID)
            {
                result = MqCenUtils.IfNull(sourceValue);
                MqEventLog.LogInformation("GoogleDataConverter.Convert, Find Match for AnnotatedLocation: " + result, MqEventLog.EventLogLevel.maximum);

                if (!string.IsNullOrEmpty(result))
                {
                    VNLocationCollection locations = new VNLocationCollection(_session, _targetProject);
                    // A match on any key of a project location replaces the text with that
                    // location's ID; with no match the raw annotated text is kept.
                    VNLocation matchLocation = locations.FirstWithAnyKey(result);

                    if (matchLocation != null)
                    {
                        result = matchLocation.ID.ToString();
                    }

                }

                // Special characters are stripped whether the value is a location ID or the
                // unmatched raw text.
                result = Converter.RemoveSpecialCharacters(result);

            }
            else
            {
                result = "";
            }

             

            return result;
        }

        private string GetAnnotatedUser(object sourceValue)
        {
            string result = "";

            // Same ID-setting gate as for locations; when it is off the result is empty.
            bool bSearchByID = MqCenUtils.IfNullL(_importGSuite.GetFieldValue(ImportAnnotatedFields.ID)) == 1;
            if (bSearchByID)
            { 
                result = MqCenUtils.IfNull(sourceValue);
                MqEventLog.LogInformation("GoogleDataConverter.Convert, Find Match for AnnotatedUser: " + result, MqEventLog.EventLogLevel.maximum);
                // With no project, the raw annotated value is kept and only cleaned of special
                // characters.
                if (_targetProject != null)
                {
                    // Users are looked up through the project's own session, not the session given
                    // to the constructor; a match replaces the text with the user's Name.
                    UserAccountCollection userCollections = new UserAccountCollection(_targetProject.Session);
                    UserAccount matchUser = userCollections.FirstWithAnyKey(result);
                    if (matchUser != null)
                    {
                        result = matchUser.Name;
                    }

                }
                else
                {
                    MqEventLog.LogWarning("GoogleDataConverter.Convert, _targetProject is null");
                }

                result = Converter.RemoveSpecialCharacters(result);
            }
            else
            {
                result = "";
            }

            return result;
        }

        private string GetAnnotatedAssetID(object sourceValue)
        {
            string result = "";
            // If stripping special characters throws, the error is logged and the uncleaned text
            // already held in result is returned.
            try
            {
                result = MqCenUtils.IfNull(sourceValue);
                result = Converter.RemoveSpecialCharacters(result);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return result;
        }

        private string GetRecentUsers(object sourceValue)
        {
            string result = "";
            try
            {
                // The value must be a list of recent-user records. Any other type throws inside
                // the try, is logged, and yields an empty string.
                IList<ChromeOsDevice.RecentUsersData> recentUsers = (IList < ChromeOsDevice.RecentUsersData > )sourceValue;

                foreach (ChromeOsDevice.RecentUsersData recentUser in recentUsers)
                {
                    MqEventLog.LogInformation("GoogleDataConverter.GetRecentUsers, looping" + result, MqEventLog.EventLogLevel.maximum);

                    if (recentUser != null)
                    {          
                        // Null entries and empty emails are skipped and the rest are joined with
                        // semicolons. For example, entries with emails A, empty and B give A;B.
                        if (!string.IsNullOrEmpty(recentUser.Email))
                        {
                            if (!string.IsNullOrEmpty(result))
                            { 
                                result = result + ";";
                            }
                            result = result + recentUser.Email;
                        }
                    }
                }

                MqEventLog.LogInformation("GoogleDataConverter.GetRecentUsers, Returning: " + result, MqEventLog.EventLogLevel.maximum);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return result;
        }
        private string ConvertStatus(String chromeStatus)
        {
            string result = chromeStatus;

            if (chromeStatus == "ACTIVE")
            {
            }
            else
                if (chromeStatus == "DEPROVISIONED")
            {
            }

            return result;
        }

        private string ProcessModel(string model, ADODB.Recordset targetConvertedValues)
        {
            // The trimmed model is returned even when a later step fails, because errors in the
            // try are only logged.
            string result = model.Trim();

            string vendor = "";

            try
            {
                // set the manufacturer (assues model contains the manofacturer before space)
                if (!string.IsNullOrEmpty(result))
                {
                    if (MqCenUtils.FieldExistsInRec(targetConvertedValues, Asset.DtsFields.Manufacturer.Name))
                    {
                        // The manufacturer is the text up to the first space, so "Vendor Book 11"
                        // gives "Vendor", and a model with no space is used whole. It is written
                        // straight into the recordset's Manufacturer field.
                        vendor = result.Split(' ')[0];
                        targetConvertedValues.Fields[Asset.DtsFields.Manufacturer.Name].Value = vendor;
                    }
                }

                ChoiceValue choice = new ChoiceValue();
                int manID = 0;
                // The vendor is added to the Manufacturer field's choices and its ID is looked up
                // so the model choice can point to it. The vendor is still empty here when the
                // model was blank or the recordset lacks a Manufacturer field. manID stays 0 if
                // the project has no Manufacturer field.
                Field targetField = _targetProject.Fields.GetField(Asset.DtsFields.Manufacturer);

                if (targetField != null)
                {
                    ChoiceTable choices = targetField.ChoiceValues;
                    choices.AddChoiceToDB(vendor);
                    manID = choices.GetID(vendor);
                }

                targetField = _targetProject.Fields.GetField(Asset.DtsFields.Model);
                if (targetField != null)
                {
                    ChoiceTable choices = targetField.ChoiceValues;
                    // The model choice uses ChoiceTable.Take_Next_ID as its ID and stores the
                    // manufacturer's ID as its dependent value, linking the model to its vendor.
                    choice.ID = ChoiceTable.Take_Next_ID;
                    choice.Name = result;
                    choice.DependentValue = manID;
                    choices.AddChoiceToDB(choice);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return result;
        }

        private string ProcessOU(string ou)
        {
            // Trimming happens outside the try, so the trimmed path is returned even if adding it
            // to the choice table fails.
            string result = ou.Trim();

            try
            {

                // The path is added to the Organisational_Unit field's choices only when the
                // project has that field.
                Field targetField = _targetProject.Fields.GetField(Asset.DtsFields.Organisational_Unit);

                if (targetField != null)
                {
                    ChoiceTable choices = targetField.ChoiceValues;
                    choices.AddChoiceToDB(result);

                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return result;
        }

    }

}
