/*
 * For each project of the session that has a main-table field named Cost (in any letter case),
 * this sums the amounts already in tblMoneyTransactions per record, then compares each record's
 * cost with that sum and inserts one transaction for any difference. For each project, the
 * transactions are read before the records, so the sums hold only transactions that existed before
 * this pass. A failing query throws through MaintenanceQuery and ends the whole run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// MoneyTransactionMonitor: books the costs of the records of every project whose records have a Cost field as
    /// money transactions (tblMoneyTransactions of the system database). A record whose Cost differs from the sum
    /// of its transactions gets a transaction of the difference: its first cost, then each change.
    /// </summary>
    public partial class MoneyTransactionMonitor
    {
        private const string FLD_COST = "Cost";
        private const string TBL_MONEY_TRANSACTIONS = "tblMoneyTransactions";

        public void Process(MqCensusSessionCore session)
        {
            foreach (VNProject project in session.Projects)
            {
                // Takes the first main-table field named Cost; a project without one is skipped.
                Field cost = project.Fields.FindAll(f => f.RelationshipType == TableRelationshipType.RelationshipTypeMainTable
                    && f.Name.Equals(FLD_COST, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (cost != null)
                    Process(session, project, cost);
            }
        }

        private void Process(MqCensusSessionCore session, VNProject project, Field cost)
        {
            VNDataStore system = session.SystemDataStore;

            // Maps record ID to the sum of its amounts; a record with no transactions is absent
            // and counts as 0.
            Dictionary<int, decimal> booked = new Dictionary<int, decimal>();
            SQLStatementBuilder transactions = new SQLStatementBuilder();
            transactions.Select(new[] { "nRecordID", "cAmount" }, TBL_MONEY_TRANSACTIONS);
            transactions.AddEqualCondition("nProjectID", project.ID);
            foreach (DataRow row in MaintenanceQuery.Rows(system, transactions))
            {
                int recordID = MqCenUtils.IfNullL(row[0]);
                // For example, amounts 10 and 5.5 for record 7 give booked[7] = 15.5.
                booked[recordID] = (booked.ContainsKey(recordID) ? booked[recordID] : 0) + MqCenUtils.IfNullCurrency(row[1]);
            }

            SQLStatementBuilder records = new SQLStatementBuilder();
            records.Select(new[] { "nID", cost.Name }, cost.Table);
            records.Sort("nID");
            DBTable table = new DBTable(system, TBL_MONEY_TRANSACTIONS);
            int created = 0;
            foreach (DataRow row in MaintenanceQuery.Rows(project.DataStore(cost.TableDSType), records))
            {
                int recordID = MqCenUtils.IfNullL(row[0]);
                // The difference is rounded to 4 decimals: a cost of 20 against 15.5 booked gives
                // 4.5, and a cost lowered to 12 gives -3.5, a negative transaction.
                decimal amount = Math.Round(MqCenUtils.IfNullCurrency(row[1]) - (booked.ContainsKey(recordID) ? booked[recordID] : 0), 4);
                if (amount == 0)
                    continue;
                SQLStatementBuilder insert = new SQLStatementBuilder();
                insert.Start_Insert(TBL_MONEY_TRANSACTIONS);
                // The new ID is read from the table's current maximum at each insert, so each
                // insert follows the previous one.
                insert.AddInsertField("nID", table.GetMax("nID", "") + 1);
                insert.AddInsertField("nProjectID", project.ID);
                insert.AddInsertField("nRecordID", recordID);
                // Invariant culture keeps the decimal point as '.', whatever the machine's
                // culture.
                insert.AddInsertField("cAmount", amount.ToString(CultureInfo.InvariantCulture));
                insert.AddInsertField("dDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                insert.FinishInsert();
                // Only an insert that affected exactly one row is counted.
                if (system.ExecuteNonQuery(insert) == 1)
                    created++;
            }
            MqEventLog.LogInformation("MoneyTransactionMonitor.Process, " + created + " money transactions created for " + project.Name, MqEventLog.EventLogLevel.VNIntegration);
        }
    }
}
