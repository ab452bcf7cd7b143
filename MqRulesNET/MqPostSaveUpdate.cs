using MqCenCore;

namespace MqRulesNET
{
    /// <summary>
    /// MqPostSaveUpdate: the updates that follow the saving of a project's records, run by the service. Refresh only:
    /// the project's definitions (data stores, fields) are loaded again, so that what follows works on what is saved.
    /// </summary>
    public class MqPostSaveUpdate
    {
        public enum cenPostSaveUpdateType
        {
            POST_SAVE_UPDATE_TYPE_REFRESH_ONLY = 1
        }

        private readonly VNProject _project;

        public MqPostSaveUpdate(MqCensusSessionCore session, VNProject project)
        {
            _project = project;
        }

        public void DoPostSaveUpdate(cenPostSaveUpdateType type)
        {
            _project.Refresh();
        }
    }
}
