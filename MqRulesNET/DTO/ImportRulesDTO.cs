using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqRulesNET.DTO;
using MqUtilsNET;

namespace MqRulesNET.DTO
{
    /// <summary>
    /// ImportRuleDTO: the data of an import rule's run (its last run, log and counters) and the rule's record.
    /// </summary>
    public class ImportRuleDTO
    {
        public DtsRecord Record;
        public DateTime LastRun;
        public string Log;
        public int Errors, TotalAdded, TotalImported, TotalSynchronized, TotalToImport;
    }
}

namespace MqCenCore.DTO
{
    /// <summary>
    /// ImportRulesDTO: the run data of import rules, as the rules session saves them.
    /// </summary>
    public class ImportRulesDTO : List<ImportRuleDTO>
    {
        public static ImportRulesDTO ConvertToDto(List<ImportRule> rules)
        {
            ImportRulesDTO dto = new ImportRulesDTO();
            dto.AddRange(rules.Select(r => new ImportRuleDTO
            {
                Record = r, LastRun = r.LastRun, Log = r.Log, Errors = r.Errors, TotalAdded = r.TotalAdded,
                TotalImported = r.TotalImported, TotalSynchronized = r.TotalSynchronized, TotalToImport = r.TotalToImport
            }));
            return dto;
        }
    }
}

namespace MqRulesNET
{
    /// <summary>
    /// MqRuleExecutionSessionCore: the session in which rules run and their results are saved.
    /// </summary>
    public class MqRuleExecutionSessionCore
    {
        /// <summary>Saves the last run, log and counters of each import rule on its configuration item</summary>
        public void SaveImportRules(MqCenCore.DTO.ImportRulesDTO rules)
        {
            foreach (ImportRuleDTO rule in rules)
            {
                try
                {
                    FieldCollection fields = rule.Record.Project.Fields;
                    FieldValueCollection values = rule.Record.GetNewFieldValues();
                    values.Add(fields.GetField(ConfigurationItem.DtsFields.LastRun), rule.LastRun);
                    values.Add(fields.GetField(ImportRule.DtsFields.Log), rule.Log);
                    values.Add(fields.GetField(ImportRule.DtsFields.Errors), rule.Errors);
                    values.Add(fields.GetField(ImportRule.DtsFields.TotalAdded), rule.TotalAdded);
                    values.Add(fields.GetField(ImportRule.DtsFields.TotalImported), rule.TotalImported);
                    values.Add(fields.GetField(ImportRule.DtsFields.TotalSynchronized), rule.TotalSynchronized);
                    values.Add(fields.GetField(ImportRule.DtsFields.TotalToImport), rule.TotalToImport);
                    if (!rule.Record.Update(values))
                        MqEventLog.LogWarning("MqRuleExecutionSessionCore.SaveImportRules, The import rule " + rule.Record.ID + " could not be saved");
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }
        }
    }
}
