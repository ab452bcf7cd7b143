using System.Data;
using System.IO;
using MqUtilsNET;

namespace VNExtConnector
{
    //Structure of a directory inside the Output folder:
    //last\: Copy from transfer folder files cut by days. This full copy is used to compare and identify changes in next transfers.
    //     => 191196_Small_Query_US.xml
    //     => 191199_Small_Query_US_0-2999.range.xml

    //Other files, that will be transferred or about to be transfered
    // 191199_Small_Query_US_0-2999.range.xml
    // 191199_Small_Query_US_0-2999.diff.xml
    class LastData
    {
        /// <summary>
        /// Last data is the full copy of a range from its last successful transfer, used to find
        /// changes.
        /// </summary>
        const string LAST_DIR = "last";
        public string File { get; set; }
        public string Folder { get; set; }

        /// <summary>
        /// For "Output\Q_1-100.range.xml", File is "Output\last\Q_1-100.range.xml".
        /// </summary>
        public LastData(string baseFilePath)
        {
            SetLastDataFile(baseFilePath);
        }

        private void SetLastDataFile(string baseFilePath)
        {
            SetLastDataFolder(baseFilePath);
            File = Path.Combine(Folder, Path.GetFileName(baseFilePath));
        }

        private void SetLastDataFolder(string baseFilePath)
        {
            Folder = Path.Combine(Path.GetDirectoryName(baseFilePath), LAST_DIR);
        }

        /// <summary>
        /// Returns null when no last copy exists. Callers then treat the range as a first run.
        /// </summary>
        public DataSet Get()
        {
            DataSet ds = null;
            if (System.IO.File.Exists(File))
            {
                ds = XML.XMLADOFileToDataSet(File);
            }
            return ds;
        }

        public void Create(string fromFile)
        {
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }
            // File.Move throws if the target exists, so the old copy is deleted first.
            if (System.IO.File.Exists(File))
            {
                System.IO.File.Delete(File);
            }
            System.IO.File.Move(fromFile, File);
        }
    }
}
