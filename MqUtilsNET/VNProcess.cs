using System;
using System.Diagnostics;

namespace MqUtilsNET
{
    /// <summary>
    /// VNProcess: runs an outside program.
    /// </summary>
    public class VNProcess
    {
        /// <summary>
        /// Starts executable (its path may be quoted) with arguments, with no window when hidden.
        /// When waitForExit, waits for it and returns true only if it exits with 0; else true once it has started.
        /// </summary>
        public bool RunCommand(string executable, string arguments, bool waitForExit, bool hidden)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(executable.Trim().Trim('"'), arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = hidden;
                using (Process process = Process.Start(info))
                {
                    if (!waitForExit)
                        return true;
                    process.WaitForExit();
                    MqEventLog.LogInformation("VNProcess.RunCommand " + executable + " exited with " + process.ExitCode, MqEventLog.EventLogLevel.Verbose);
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
