using System;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// MqHRITActionExec: executes the queued actions of every project of a session (MqRulesNET.MqActionsQueue).
    /// </summary>
    public class MqHRITActionExec
    {
        public void ExecuteActions(MqCensusSessionCore session)
        {
            MqActionsQueue queue = new MqActionsQueue(session.CenSessionApp);
            foreach (VNProject project in session.Projects)
            {
                try
                {
                    queue.ExecuteActions(project.MqProject);
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }
        }
    }

    /// <summary>
    /// MqMacroHelper: a helper of the action executer. Its only user (004 UserImportRule) creates one and calls
    /// nothing on it, so it has no members.
    /// </summary>
    public class MqMacroHelper
    {
    }
}
