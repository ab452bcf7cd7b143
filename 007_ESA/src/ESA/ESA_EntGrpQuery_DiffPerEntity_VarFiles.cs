using System;
using System.Data;
using System.IO;
using MqUtilsNET;
using CyneZo;

namespace VNExtConnector
{
    /// <summary>
    /// Splits the query result into ranges of _entitiesPerGroup rows. For each range, only the
    /// entities changed since the last kept copy are transferred.
    /// </summary>
    class ESA_EntGrpQuery_DiffPerEntity_VarFiles
    {
        /// <summary>
        /// Range size is part of every range file name. A new value means no last data matches, so
        /// the next run sends full ranges.
        /// </summary>
        int _entitiesPerGroup { get; set; } = 100;
        //This is a static list of columns that will not be considered in the comparison
        //In case that one of these columns change, the entity will not be considered as "changed"
        string[] _excludeColumnsFromComparison = new string[] { "Source_Timestamp" };
        string _outputPath;
        Random _rnd;
        string[] _mergeToSID;
        XMLSettingsFile _settingsFile;

        public ESA_EntGrpQuery_DiffPerEntity_VarFiles(string outputPath, XMLSettingsFile settingsFile)
        {
            _outputPath = outputPath;
            _rnd = new Random();
            _settingsFile = settingsFile;
            // If neither Organization nor Location is set, _mergeToSID stays null.
            SetMergeSID();
        }

        private void SetMergeSID()
        {
            if(!String.IsNullOrEmpty(_settingsFile.GetValue(XMLSettingsFile.Setting.Organization)))
            {
                if (!String.IsNullOrEmpty(_settingsFile.GetValue(XMLSettingsFile.Setting.Location)))
                {
                    // Organization and Location are the columns appended to every select by
                    // ExtSystemQueryRule.GetConnectorSelect.
                    _mergeToSID = new string[] { "tSID", "Organization", "Location" };
                }
                else
                {
                    _mergeToSID = new string[] { "tSID", "Organization" };
                }
            }
            else
            {
                if (!String.IsNullOrEmpty(_settingsFile.GetValue(XMLSettingsFile.Setting.Location)))
                {
                    _mergeToSID = new string[] { "tSID", "Location" };
                }
            }
        }


        public void QueryAndTransfer(ExtSystemQueryRule queryRule, VNDataStore dsSource, ExtSystemFileTx fileTx, out string log)
        {
            log = "";
            try
            {
                MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransfer, Querying external source "
                    + dsSource.DatabaseFullName + "\nGenerating files to folder: " + _outputPath + "\nBase file:" + queryRule.OutputBaseFile + "\nBase Query:" + queryRule.SQLQuery);
                int totalRows = dsSource.GetCount(queryRule.SQLQuery);
                log = "\t\tQueryAndTransfer query rule " + queryRule.OutputBaseFile + "\n\t\tTotal entities:" + totalRows + "\n\t\tEntities per range:" + _entitiesPerGroup;
                int lastInRange;
                // Row numbers are 1-based, so the first range is 1 to _entitiesPerGroup.
                int firstReg = 1;
                int changedInRange = 0;
                int changedEntities = 0;
                string exportFile = Path.Combine(_outputPath, queryRule.OutputBaseFile);
                //Start in 1 because this is SQL row number
                for (int actualReg = 0; actualReg < totalRows; actualReg += _entitiesPerGroup)
                {
                    //-1 because we have firstReg=1
                    lastInRange = firstReg + _entitiesPerGroup - 1;
                    // Ranges follow row numbers, so an entity can land in another range between
                    // runs. CompareEntitiesOutsideRange handles that case.
                    SQLStatement sql = queryRule.SQLQuery.GetFetchRangeSQL(firstReg, lastInRange, "tSID");
                    // changedInRange is reset to 0 by the callee, so a failed range adds nothing.
                    QueryAndTransferRange(sql, dsSource, exportFile, queryRule.UploadServerFolder, firstReg, lastInRange, out changedInRange, fileTx);
                    changedEntities += changedInRange;
                    firstReg = lastInRange + 1;
                    if (firstReg > totalRows)
                    {
                        break;
                    }
                }
                log += "\n\t\tChanged entities:" + changedEntities;
                MqEventLog.LogInformation(log);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void QueryAndTransferRange(SQLStatement sql, VNDataStore dsSrc, string baseExportFilePath, string uploadServerFolder, int firstInRange, int lastInRange, out int changedEntities, ExtSystemFileTx fileTx)
        {
            changedEntities = 0;
            try
            {
                int rowsAffected = 0;
                // For example "Q_1-100.range.xml". Its last data has the same name inside the
                // "last" folder.
                string targetFileName = baseExportFilePath + DataRangeFile.FileSuffix(firstInRange, lastInRange);
                MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, "
                    + "\nTransfer file:" + targetFileName + "\nSQL:" + sql, MqEventLog.EventLogLevel.General);
                DataSet dsTbl = dsSrc.ExecuteQuery(sql.GetSQL());
                if (dsTbl != null && dsTbl.Tables.Count > 0 && dsTbl.Tables[0].Rows.Count > 0)
                {
                    rowsAffected = dsTbl.Tables[0].Rows.Count;
                    VNDataTable vnTable = new VNDataTable(dsTbl.Tables[0]);
                    // The temp file becomes the new last data only after a successful transfer.
                    string tempFileName = targetFileName + _rnd.Next(0, 10000);
                    // Saving merges the _mergeToSID columns into tSID with "_", so values read
                    // back differ from the query's own tSID.
                    vnTable.SaveToADOXML(tempFileName, _mergeToSID, "tSID", "_");
                    //Entities are compared as saved, with the merged tSID of the last data
                    vnTable = new VNDataTable(XML.XMLADOFileToDataSet(tempFileName).Tables[0]);
                    bool sent = true;
                    // We identify changes comparing each entity with the same entity in other files, even far. Diff file would generate only 1 file with the exact same content for all changes, so we have files for other entities and sum of changes are more.
                    LastData lastData = new LastData(targetFileName);
                    DataSet lastDS = lastData.Get();
                    if (lastDS != null)
                    {
                        MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, Checking each entity vs Last data to identify changes. Transfer file:" + targetFileName, MqEventLog.EventLogLevel.General);
                        TableComparisonResults compRes = new TableComparisonResults();
                        // Rows equal to last data are removed from vnTable; Source_Timestamp is
                        // ignored in the check.
                        vnTable.CompareAndRemoveUnchanged(lastDS.Tables[0], "tSID", _excludeColumnsFromComparison, out compRes);

                        changedEntities = compRes.ChangedCount;
                        MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, Total entities:" + rowsAffected + "\nChanged entities: " + compRes.ChangedCount + "\nNot found entities: " + compRes.IDsNotFound.Count + "\nTransfer file:" + targetFileName, MqEventLog.EventLogLevel.General);
                        if (compRes.IDsNotFound.Count > 0)
                        {
                            // Entities missing in the same range may sit in neighbouring range
                            // files.
                            CompareEntitiesOutsideRange(vnTable, compRes, baseExportFilePath, firstInRange, lastInRange, ref changedEntities);
                        }
                        if (vnTable.Table.Rows.Count > 0)
                        {
                            string diffTargetName = baseExportFilePath + DataRangeFile.FileDiffSuffix(firstInRange, lastInRange);
                            // No merge here, because tSID was already merged when the temp file
                            // was saved.
                            vnTable.SaveToADOXML(diffTargetName, null, "tSID", "_");
                            sent = fileTx.Transfer(diffTargetName, uploadServerFolder);
                        }
                    }
                    else
                    {
                        //First file creation, no check or filter to see changes
                        MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, No Last data to identify changes. Transfering the full range file:" + targetFileName, MqEventLog.EventLogLevel.General);
                        // The temp file is copied, not moved, because it is still needed for
                        // lastData.Create.
                        System.IO.File.Copy(tempFileName, targetFileName, true);
                        sent = fileTx.Transfer(targetFileName, uploadServerFolder);
                    }
                    //A failed transfer keeps the last data, so its changes are sent again in the next run
                    if (sent)
                    {
                        // Create moves the temp file away, so the Delete below only removes it
                        // after a failed transfer.
                        lastData.Create(tempFileName);
                    }
                    System.IO.File.Delete(tempFileName);
                }
                else
                {
                    MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, No data returned in query from source. ", MqEventLog.EventLogLevel.General);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged per range, and the caller goes on with the next range.
                MqEventLog.LogError(ex);
            }
        }

        //SID idetifiers can turn up in other files (other range)
        //Our contract is that changes are only identified in the same range, and we need to preserve it, otherwise we have this behaviour: a SID and all its variables are far apart. The SID version is old, and is in the first folder of tranfers (for example in 1-1000 range). And the variable versions are now, in a far folder (for example in 4001-5000 range) 
        //This SID will be evaluated and considered NOT_FOUND and we will upload to the server ALL the variables for a SID that did not change. Variables that changed will also be uploaded, so we create duplicates and a problem with client storage in timestamp + SID.
        //But we check these IDs outside the range before sending to the server.
        private void CompareEntitiesOutsideRange(VNDataTable vnTable, TableComparisonResults comparisonResults, string baseExportFilePath, int firstInRange, int lastInRange, ref int changedEntities)
        {
            int notFoundWhenCheckingInRange = comparisonResults.IDsNotFound.Count;
            string[] outputFilesToCompare = GetFilesToSearch(baseExportFilePath, firstInRange, lastInRange);
            TableComparisonResults comparisonSearchInOtherRanges = new TableComparisonResults();
            vnTable.SearchRowsInFiles(outputFilesToCompare, comparisonResults.IDsNotFound, "tSID", _excludeColumnsFromComparison, ref comparisonSearchInOtherRanges);
            // Only changes found in other ranges are added. IDs still not found are only logged
            // here.
            changedEntities += comparisonSearchInOtherRanges.ChangedCount;
            MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.CompareEntitiesOutsideRange, "
                + "\nChanged entities when checking in other ranges: " + comparisonSearchInOtherRanges.ChangedCount
                + "\nInitially we had " + notFoundWhenCheckingInRange + " not found entities." + "\nEntities still not found after checking in other ranges: " + comparisonSearchInOtherRanges.IDsNotFound.Count
                + "\nBase file:" + baseExportFilePath, MqEventLog.EventLogLevel.Warning);
        }

        /// <summary>
        /// Returns the last-data files of nearby ranges. With 100 per range and current range
        /// 301-400, these are 401-500, 201-300, 101-200 and 501-600. Entries 1 and 2 stay null near
        /// the start, and files need not exist.
        /// </summary>
        string[] GetFilesToSearch(string baseExportFile, int firstInCurrentRange, int lastInCurrentRange)
        {
            baseExportFile = new LastData(baseExportFile).File;
            string[] searchInOtherRanges = new string[4];
            int twoRanges = _entitiesPerGroup * 2;
            searchInOtherRanges[0] = baseExportFile + DataRangeFile.FileSuffix(firstInCurrentRange + _entitiesPerGroup, lastInCurrentRange + _entitiesPerGroup);
            // These guards keep the searched ranges from starting below 1.
            if (firstInCurrentRange > _entitiesPerGroup)
            {
                searchInOtherRanges[1] = baseExportFile + DataRangeFile.FileSuffix(firstInCurrentRange - _entitiesPerGroup, lastInCurrentRange - _entitiesPerGroup);
            }
            if (firstInCurrentRange > twoRanges)
            {
                searchInOtherRanges[2] = baseExportFile + DataRangeFile.FileSuffix(firstInCurrentRange - twoRanges, lastInCurrentRange - twoRanges);
            }
            searchInOtherRanges[3] = baseExportFile + DataRangeFile.FileSuffix(firstInCurrentRange + twoRanges, lastInCurrentRange + twoRanges);
            return searchInOtherRanges;
        }
    }
}
