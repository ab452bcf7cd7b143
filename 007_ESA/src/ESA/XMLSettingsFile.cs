using System.Data;
using MqUtilsNET;
using CyneZo;

namespace VNExtConnector
{
    /// <summary>
    /// Settings are rows of nID and tValue. nID is matched against the enum value, so Location
    /// looks up "3".
    /// </summary>
    internal class XMLSettingsFile
    {
        public enum Setting : int
        {
            // 1-Upload Server:PORT
            UploadURL = 1,
            // 2-Organization
            Organization = 2,
            //3-Location
            Location = 3
        }

        public const string FIELD_SETTING_ID = "nID";
        public const string FIELD_SETTING_VALUE = "tValue";

        string _fileName;
        public XMLSettingsFile(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// Re-reads the file on every call. Returns "" when no table is read.
        /// </summary>
        public string GetValue(Setting settingID)
        {
            string result = "";
            DataSet settings = XML.XMLADOFileToDataSet(_fileName, XML.Encoding.Unicode);
            if(settings != null && settings.Tables.Count>0)
            {
                VNDataTable settingsTable = new VNDataTable(settings.Tables[0]);
                DataRow settRow = settingsTable.GetRow(FIELD_SETTING_ID, ((int)settingID).ToString());
                result = VNDataRow.Get(settRow, FIELD_SETTING_VALUE);
            }
            return result;
        }
    }
}
