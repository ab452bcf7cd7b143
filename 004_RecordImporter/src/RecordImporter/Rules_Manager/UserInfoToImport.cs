/*
 * Pulls two identity values from one source row. The external ID comes property-encoded from the
 * rule's unique-field column. The username is taken raw from the first mapped UserName column
 * found in the row.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqUtilsNET;
using MqCenCore;
using CyneZo;

namespace RecordImporter.Rules_Manager
{
    class UserInfoToImport
    {
        
        public string UserName;
        public string ExternalID;
        public string AdditionalData;
        public UserInfoToImport()
        {
        }
        public UserInfoToImport(DataRow row , string externalIDField, List<MappedField> mappedFields)
        {
            if (row.ColumnExists(externalIDField))
            {
                ExternalID = VNString.PropStringEncode(MqCenUtils.IfNull(row[externalIDField]));
            }
            // If a column is missing from the row, its value stays null.
            foreach (MappedField mf in mappedFields.Where(x => x.FieldID == UserAccount.DtsFields.UserName.ID))
            {
                if (row.ColumnExists(mf.ExternalFieldName))
                {
                    UserName = MqCenUtils.IfNull(row[mf.ExternalFieldName]);
                    break;
                }
            }
        }
    }
}
