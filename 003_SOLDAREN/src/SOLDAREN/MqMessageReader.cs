using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CHILKATMAILLib2;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace SoldaRen
{
    /// <summary>
    /// MqMessageReader: reads the POP3 mailbox of a mail integration through the Chilkat mail component. When the
    /// mailbox can't be read, the component's error is logged and no mail is returned.
    /// </summary>
    public class MqMessageReader
    {
        /// <summary>Points the mail component at the integration's mailbox: its server (host:port), user and password</summary>
        public void ConfigureMailManager(ref ChilkatMailMan2 mailManager, IMqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            string[] server = integration.Server.Split(':');
            mailManager.MailHost = server[0];
            if (server.Length > 1)
                mailManager.MailPort = MqCenUtils.IfNullL(server[1]);
            mailManager.PopUsername = integration.UserName;
            mailManager.PopPassword = integration.Password;
        }

        /// <summary>The number of mails in the mailbox; -1 when it can't be read</summary>
        public int GetTotalMessagesInMailbox(ChilkatMailMan2 mailManager, IMqMailIntegration integration)
        {
            int count = mailManager.CheckMail();
            if (count < 0)
                LogMailboxError("GetTotalMessagesInMailbox", mailManager, integration);
            return count;
        }

        /// <summary>The UIDLs of the mails in the mailbox that the integration has not seen</summary>
        public ArrayList GetMessages(ChilkatMailMan2 mailManager, IMqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            ConfigureMailManager(ref mailManager, integration, project, session);
            return new ArrayList(GetUidls(mailManager, integration, "GetMessages").Where(uid => !integration.IsRecentlySeen(uid)).ToArray());
        }

        /// <summary>
        /// The next bundle of at most bundleSize UIDLs of the mails received (UTC) from oldestRecentEmailDate on, in the
        /// order received, after the last mail of the bundle before (settings). The date and settings move on to the
        /// last mail of the bundle.
        /// </summary>
        public ArrayList GetMessages(ChilkatMailMan2 mailManager, IMqMailIntegration integration, VNProject project, MqCensusSessionCore session, int bundleSize, ref DateTime oldestRecentEmailDate, int msgsInInbox, ref IMqMailIntegritySettings settings)
        {
            List<KeyValuePair<DateTime, string>> mails = new List<KeyValuePair<DateTime, string>>();
            foreach (string uid in GetUidls(mailManager, integration, "GetMessages"))
            {
                ChilkatEmail2 header = mailManager.FetchSingleHeaderByUidl(0, uid);
                DateTime received = default(DateTime);
                if (header != null && !basMailHeaderUtils.GetReceivedDateUTC(header, ref received))
                    received = header.EmailDate;
                if (header != null && received >= oldestRecentEmailDate)
                    mails.Add(new KeyValuePair<DateTime, string>(received, uid));
            }
            ArrayList bundle = new ArrayList();
            IMqMailIntegritySettings last = settings;
            foreach (KeyValuePair<DateTime, string> mail in mails.OrderBy(m => m.Key).ThenBy(m => m.Value, StringComparer.Ordinal)
                .Where(m => m.Key > last.LastDateProcessed || (m.Key == last.LastDateProcessed && string.CompareOrdinal(m.Value, last.LastUIDProcessed) > 0)).Take(bundleSize).ToList())
            {
                bundle.Add(mail.Value);
                settings.LastDateProcessed = oldestRecentEmailDate = mail.Key;
                settings.LastUIDProcessed = mail.Value;
            }
            return bundle;
        }

        private static string[] GetUidls(ChilkatMailMan2 mailManager, IMqMailIntegration integration, string method)
        {
            string[] uidls = mailManager.GetUidls();
            if (uidls == null)
                LogMailboxError(method, mailManager, integration);
            return uidls ?? new string[0];
        }

        private static void LogMailboxError(string method, ChilkatMailMan2 mailManager, IMqMailIntegration integration)
        {
            MqEventLog.LogError("MqMessageReader." + method + ", The mailbox of " + integration.EMailAddress + " could not be read: " + mailManager.LastErrorText);
        }
    }
}
