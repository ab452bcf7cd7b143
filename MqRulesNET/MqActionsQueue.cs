using System;
using System.Data;
using System.Globalization;
using System.Net.Mail;
using CyneZo;
using MqCenCore;
using MqCenX20;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// MqActionsQueue: the actions queued for a project (tblActions of the project's database, where the SLA
    /// escalations push them): mails, each due at a time. Executing the queue sends each due mail that has not been
    /// sent, through the mail server of the setting SMTPServer ("host" or "host:port"), and keeps when it was sent.
    /// </summary>
    public class MqActionsQueue
    {
        private const string TBL_ACTIONS = "tblActions";

        private readonly MqCensusSessionCore _session;

        public MqActionsQueue(IMqCenApp cenSessionApp)
        {
            _session = ((CMqCenApp)cenSessionApp).Session;
        }

        /// <summary>Sends the due mails of the project's queue that have not been sent, each once</summary>
        public void ExecuteActions(CMqProject project)
        {
            VNDataStore store = _session.Projects.Get(project.ID).DataStore(VNDataStore.DataStoreType.cenDat);
            if (!store.GetTable(TBL_ACTIONS).Exists())
                return;

            SQLStatementBuilder due = new SQLStatementBuilder();
            due.SelectAll(TBL_ACTIONS);
            due.AddCondition_IsNull("dExecuted");
            due.AddLTECondition("dDue", DateTime.Now);
            due.Sort("nID");
            DataSet actions = store.ExecuteQuery(due);
            if (actions.Tables.Count == 0 || actions.Tables[0].Rows.Count == 0)
                return;

            string server = _session.Settings.GetSettingValue(ConfigurationItemManager.Setting.SMTPServer);
            if (server.Length == 0)
            {
                MqEventLog.LogWarning("MqActionsQueue.ExecuteActions, No mail server in the setting SMTPServer: " + actions.Tables[0].Rows.Count + " due actions stay queued");
                return;
            }
            int colon = server.LastIndexOf(':');
            int port = colon < 0 ? 25 : MqCenUtils.IfNullL(server.Substring(colon + 1));
            using (SmtpClient smtp = new SmtpClient(colon < 0 ? server : server.Substring(0, colon), port))
            {
                foreach (DataRow action in actions.Tables[0].Rows)
                {
                    int id = MqCenUtils.IfNullL(action["nID"]);
                    try
                    {
                        using (MailMessage mail = new MailMessage(MqCenUtils.IfNull(action["tFrom"]), MqCenUtils.IfNull(action["tTo"]), MqCenUtils.IfNull(action["tSubject"]), MqCenUtils.IfNull(action["tBody"])))
                            smtp.Send(mail);
                        SQLStatementBuilder executed = new SQLStatementBuilder();
                        executed.Start_Update(TBL_ACTIONS);
                        executed.AddUpdateSet("dExecuted", DateTime.Now);
                        executed.AddEqualCondition("nID", id);
                        store.ExecuteNonQuery(executed);
                        MqEventLog.LogInformation("MqActionsQueue.ExecuteActions, Action " + id + " sent to " + action["tTo"], MqEventLog.EventLogLevel.VNIntegration);
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(new MqException("MqActionsQueue.ExecuteActions, Action " + id + " could not be sent through " + server + ": it stays queued", ex));
                    }
                }
            }
        }
    }
}
