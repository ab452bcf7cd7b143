using System;
using System.IO;
using MqUtilsNET;

namespace VNExtConnector
{
    /// <summary>
    /// Uploads each file by running upload.exe from the executable's folder with the file as a
    /// --data-binary body. A file that was sent is moved to LastTx.
    /// </summary>
    class ExtSystemFileTx
    {
        const string DIR_LAST_TX = "LastTx";
        const string UPLOAD_EXE = "upload.exe";

        public bool MoveToLastTxFolder { get; set; } = true;
        string _transferQueuePath = "";
        string _settingsPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        string _uploadURL = "";
        XMLSettingsFile _settingsFile;

        public ExtSystemFileTx(XMLSettingsFile settingsFile, string transferQueuePath)
        {
            _transferQueuePath = transferQueuePath;
            _settingsFile = settingsFile;
            // The URL is read once. An empty setting leaves only the query string.
            _uploadURL = GetUploadURL();
        }

        public bool Transfer(string fileToTransfer, string uploadFolder)
        {
            bool ok = false;
            try
            {
                if (!String.IsNullOrEmpty(fileToTransfer))
                {
                    MqEventLog.LogInformation(".Transfer, Transfering the file:" + fileToTransfer + " to the folder " + uploadFolder, MqEventLog.EventLogLevel.Warning);
                    // ImpID and FN are URL-encoded, and quotes are replaced by %22 so the quoted
                    // argument stays one argument.
                    string url = _uploadURL + "?ImpID=" + MqCenUtils.URLEncode(uploadFolder) + "&FN=" + MqCenUtils.URLEncode(Path.GetFileName(fileToTransfer));
                    string param = "--data-binary \"@" + fileToTransfer + "\" \"" + url.Replace("\"", "%22") + "\"";
                    VNProcess vnProcess = new VNProcess();
                    ok = vnProcess.RunCommand(Path.Combine(_settingsPath, UPLOAD_EXE).SurroundQuote(), param, true, false);
                    if (ok && MoveToLastTxFolder)
                    {
                        //Move
                        if (ok && MoveToLastTxFolder)
                        {
                            string lastTxFolder = Path.Combine(_transferQueuePath, DIR_LAST_TX);
                            if (!Directory.Exists(lastTxFolder))
                            {
                                Directory.CreateDirectory(lastTxFolder);
                            }
                            // If this move throws, ok is already true, so the caller still counts
                            // the file as sent.
                            File.Move(fileToTransfer, Path.Combine(lastTxFolder, Path.GetFileName(fileToTransfer)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ok;
        }

        /// <summary>
        /// Only top-level xml files are removed, so LastTx holds just the current run's transfers.
        /// </summary>
        public void Prepare()
        {
            try
            {
                string lastTxFolder = Path.Combine(_transferQueuePath, DIR_LAST_TX);
                if (Directory.Exists(lastTxFolder))
                {
                    MqFileUtils.DeleteFiles(lastTxFolder, "*.xml", SearchOption.TopDirectoryOnly);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private string GetUploadURL()
        {
            return _settingsFile.GetValue(XMLSettingsFile.Setting.UploadURL);
        }

    }
}
