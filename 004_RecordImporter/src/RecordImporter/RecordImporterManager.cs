/*
 * Brackets one import run for a rule. InitializeImport zeroes the rule's counters and clears its
 * log before records are read, and FinalizeImport records the last-run data afterwards.
 */
using MqCenCore;

namespace RecordImporter
{
    public partial class RecordImporterManager
    {
        private ImportRule _rule;

        public RecordImporterManager(VNProject projectImportTo, ImportRule rule)
        {
            _projectImportTo = projectImportTo;
            _rule = rule;
        }

        public void InitializeImport()
        {
            _rule.Errors = 0;
            _rule.TotalAdded = 0;
            _rule.TotalImported = 0;
            _rule.TotalSynchronized = 0;
            _rule.TotalToImport = 0;
            _rule.Log = "";
        }

        public void FinalizeImport()
        {
            _rule.SetLastRunData();
        }
    }

}
