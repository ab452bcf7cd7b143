/*
 * Reads a project's mail integrations from tblMailIntegrations and wraps each row in an
 * MqMailIntegration, keyed by its nID in a sorted collection. Each integration turns a mail into a
 * new project record by pairing the row's subject, sender and body field IDs with the mail's
 * values. Each integration keeps its own log in tblRecentlySeenEmails, one row per UID with a
 * status of unprocessed, processed or failed. The Mark methods first log a mail that is not yet in
 * the log, then set its status, so they work on mails never logged before. MqEMail carries a
 * mail's data between these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// MqMailIntegrationManager: the mail integrations of a project (tblMailIntegrations of the project's database).
    /// </summary>
    public class MqMailIntegrationManager
    {
        private readonly VNProject _project;

        public MqMailIntegrationManager(MqCensusSessionCore session, VNProject project)
        {
            _project = project;
        }

        public IMqMailIntegrationCollection GetMailIntegrations()
        {
            MqMailIntegrationCollection integrations = new MqMailIntegrationCollection();
            // Each row becomes one integration keyed by its nID; SortedDictionary.Add throws
            // ArgumentException if two rows share an nID.
            foreach (DataRow row in _project.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteQuery("SELECT * FROM [tblMailIntegrations]").Tables[0].Rows)
                integrations.Add(MqCenUtils.IfNullL(row["nID"]), new MqMailIntegration(_project, row));
            return integrations;
        }
    }

    public interface IMqMailIntegrationCollection
    {
        // The IDs of the integrations, an array of Int32
        object Keys { get; }

        IMqMailIntegration GetItem(int key);
    }

    internal class MqMailIntegrationCollection : SortedDictionary<int, IMqMailIntegration>, IMqMailIntegrationCollection
    {
        /// <summary>
        /// The keys come back as an int array boxed as object, in ascending order because the
        /// dictionary is sorted: IDs 7, 2 and 5 give [2, 5, 7].
        /// </summary>
        object IMqMailIntegrationCollection.Keys
        {
            get { return Keys.ToArray(); }
        }

        public IMqMailIntegration GetItem(int key)
        {
            // The indexer throws KeyNotFoundException for an ID that is not in the collection.
            return this[key];
        }
    }

    public interface IMqMailIntegration
    {
        bool Enabled { get; }
        string Name { get; }
        string EMailAddress { get; }
        string Server { get; }
        string UserName { get; }
        string Password { get; }
        int IntegrityMemory { get; }
        DateTime TimeStamp { get; }
        void DeleteRecentlySeen(DateTime cutOff);
        DateTime GetOldestRecentlySeenEmailDate(DateTime cutOff);
        bool IsRecentlySeen(string uid);
        void LogEmailAsRecentlySeen(DateTime utcDate, string uid, bool processed);
        ArrayList GetUnprocessedEmails();
        bool ProcessMail(MqEMail mail, bool enableTimestampLogic, bool enableRecentActivityLogging);
        void MarkRecentlySeenEmailAsProcessed(string uid, DateTime messageDate, DateTime emailUTCDate);
        void MarkRecentlySeenEmailAsFailed(string uid, DateTime messageDate, DateTime emailUTCDate);
        void MarkRecentlySeenEmailAsFailed(string uid);
    }

    /// <summary>
    /// MqMailIntegration: a mailbox whose mails become records of the project, and its log of the mails seen recently
    /// (tblRecentlySeenEmails): unprocessed ones are integrated by the next run, failed ones are not.
    /// </summary>
    public class MqMailIntegration : IMqMailIntegration
    {
        /// <summary>
        /// These are the values of the log's nStatus column; a new log row gets PROCESSED or
        /// UNPROCESSED, and FAILED is only set through Mark.
        /// </summary>
        private const int UNPROCESSED = 0, PROCESSED = 1, FAILED = 2;

        private readonly VNProject _project;
        private readonly VNDataStore _store;
        private readonly int _id;
        /// <summary>
        /// The properties read this row at each call, so they show the values as of the query in
        /// GetMailIntegrations, not later changes to the table.
        /// </summary>
        private readonly DataRow _row;

        internal MqMailIntegration(VNProject project, DataRow row)
        {
            _project = project;
            _store = project.DataStore(VNDataStore.DataStoreType.cenDat);
            _row = row;
            _id = MqCenUtils.IfNullL(row["nID"]);
            // TimeStamp is copied once so ProcessMail can move it forward in memory and in the
            // table without reading the row again.
            TimeStamp = MqCenUtils.IfNullDate(row["dTimeStamp"]);
        }

        public bool Enabled { get { return MqCenUtils.IfNullBoolean(_row["bEnabled"]); } }
        public string Name { get { return MqCenUtils.IfNull(_row["tName"]); } }
        public string EMailAddress { get { return MqCenUtils.IfNull(_row["tEMailAddress"]); } }
        public string Server { get { return MqCenUtils.IfNull(_row["tServer"]); } }
        public string UserName { get { return MqCenUtils.IfNull(_row["tUser"]); } }
        /// <summary>
        /// The stored password stays encrypted in the row and is decrypted at each read.
        /// </summary>
        public string Password { get { return MqCenUtils.Decrypt(MqCenUtils.IfNull(_row["tPassword"])); } }
        public int IntegrityMemory { get { return MqCenUtils.IfNullL(_row["nIntegrityMemory"]); } }
        public DateTime TimeStamp { get; private set; }

        private static string Date(DateTime date)
        {
            // Invariant culture keeps the text the same on any machine; fractions of a second are
            // dropped.
            return "'" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }

        private string RecentlySeen(string where)
        {
            // Every log query is limited to this integration's rows; the caller supplies the rest
            // of the condition.
            return " FROM [tblRecentlySeenEmails] WHERE [nIntegrationID] = " + _id + " AND " + where;
        }

        private static string UID(string uid)
        {
            // Single quotes are doubled so a UID such as ab'c becomes the literal 'ab''c'.
            return "[tUIDL] = '" + uid.Replace("'", "''") + "'";
        }

        public void DeleteRecentlySeen(DateTime cutOff)
        {
            // Only rows received strictly before the cut-off go; a row dated exactly at the
            // cut-off stays and is still found by the >= in the next method.
            _store.ExecuteNonQuery("DELETE" + RecentlySeen("[dReceived] < " + Date(cutOff)));
        }

        /// <summary>The date of the oldest mail seen since the cut-off; DateTime.MinValue when there is none</summary>
        public DateTime GetOldestRecentlySeenEmailDate(DateTime cutOff)
        {
            return MqCenUtils.IfNullDate(_store.ExecuteScalar("SELECT MIN([dReceived])" + RecentlySeen("[dReceived] >= " + Date(cutOff))));
        }

        public bool IsRecentlySeen(string uid)
        {
            // Any status counts, so a processed or failed mail is also seen.
            return MqCenUtils.IfNullL(_store.ExecuteScalar("SELECT COUNT(*)" + RecentlySeen(UID(uid)))) > 0;
        }

        /// <summary>Logs a mail not seen before</summary>
        public void LogEmailAsRecentlySeen(DateTime utcDate, string uid, bool processed)
        {
            // The check keeps one row per UID per integration; the insert gives its values by
            // position (integration, UID, date, status), so the table's column order must match.
            if (!IsRecentlySeen(uid))
                _store.ExecuteNonQuery("INSERT INTO [tblRecentlySeenEmails] VALUES (" + _id + ", '" + uid.Replace("'", "''") + "', " + Date(utcDate) + ", " + (processed ? PROCESSED : UNPROCESSED) + ")");
        }

        public ArrayList GetUnprocessedEmails()
        {
            // The UIDs come back as strings, oldest received first.
            return new ArrayList(_store.ExecuteQuery("SELECT [tUIDL]" + RecentlySeen("[nStatus] = " + UNPROCESSED) + " ORDER BY [dReceived]").Tables[0].Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNull(r[0])).ToArray());
        }

        /// <summary>
        /// Integrates the mail: adds a record of the project with its subject, sender and body in the integration's
        /// fields. With the timestamp logic, the integration's TimeStamp moves on to the mail's date.
        /// </summary>
        public bool ProcessMail(MqEMail mail, bool enableTimestampLogic, bool enableRecentActivityLogging)
        {
            try
            {
                // With subject field 12, sender field 13 and body field 14, the string reads
                // "12=subject;13=sender;14=body", each value encoded.
                string record = _row["nSubjectFieldID"] + "=" + VNString.PropStringEncode(mail.Subject) + ";" + _row["nFromFieldID"] + "=" + VNString.PropStringEncode(mail.From)
                    + ";" + _row["nBodyFieldID"] + "=" + VNString.PropStringEncode(mail.BodyText);
                bool urlDecode = true;
                int recordID = _project.MqProject.Record.Add(ref record, ref urlDecode);
                // A record ID of 0 counts as failure, and the timestamp is left as it was.
                if (recordID == 0)
                    return false;
                // The timestamp only moves forward; a mail older than it leaves it unchanged.
                if (enableTimestampLogic && mail.MessageDate > TimeStamp)
                {
                    TimeStamp = mail.MessageDate;
                    // The new timestamp is written back at once so it is kept beyond this object.
                    _store.ExecuteNonQuery("UPDATE [tblMailIntegrations] SET [dTimeStamp] = " + Date(TimeStamp) + " WHERE [nID] = " + _id);
                }
                if (enableRecentActivityLogging)
                    MqEventLog.LogInformation("MqMailIntegration.ProcessMail, " + Name + ": mail " + mail.UID + " integrated as record " + recordID, MqEventLog.EventLogLevel.Informational);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception becomes false, so the caller handles the mail the same way as a
                // failed Add.
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public void MarkRecentlySeenEmailAsProcessed(string uid, DateTime messageDate, DateTime emailUTCDate)
        {
            // The message date becomes the received date only when the mail has no log row yet.
            Mark(uid, PROCESSED, messageDate);
        }

        public void MarkRecentlySeenEmailAsFailed(string uid, DateTime messageDate, DateTime emailUTCDate)
        {
            Mark(uid, FAILED, messageDate);
        }

        public void MarkRecentlySeenEmailAsFailed(string uid)
        {
            // With no mail date, the current UTC time is logged as the received date.
            Mark(uid, FAILED, DateTime.UtcNow);
        }

        private void Mark(string uid, int status, DateTime utcDate)
        {
            // Logging first makes sure the UPDATE finds a row; an existing row keeps its date and
            // only its status changes.
            LogEmailAsRecentlySeen(utcDate, uid, false);
            _store.ExecuteNonQuery("UPDATE [tblRecentlySeenEmails] SET [nStatus] = " + status + " WHERE [nIntegrationID] = " + _id + " AND " + UID(uid));
        }
    }

    public interface IMqMailIntegritySettings
    {
        DateTime LastDateProcessed { get; set; }
        string LastUIDProcessed { get; set; }
    }

    /// <summary>
    /// MqMailIntegritySettings: where the mail integrity check has got to in a mailbox: the last mail it read.
    /// </summary>
    public class MqMailIntegritySettings : IMqMailIntegritySettings
    {
        public DateTime LastDateProcessed { get; set; }
        /// <summary>
        /// Starts as "" rather than null.
        /// </summary>
        public string LastUIDProcessed { get; set; } = "";
    }

    /// <summary>
    /// MqEMail: a mail read from a mailbox, as the mail integrations process it. Recipients, CC and Attachments are
    /// lists separated by ';'; MessageDate and EmailUTCDate are in UTC, TimeStamp in local time.
    /// </summary>
    public class MqEMail
    {
        public string BodyText { get; set; }
        public bool HTMLBody { get; set; }
        public bool IsMultipartReport { get; set; }
        public string From { get; set; }
        public string Recipients { get; set; }
        public string CC { get; set; }
        public string Subject { get; set; }
        public string UID { get; set; }
        public DateTime MessageDate { get; set; }
        public DateTime TimeStamp { get; set; }
        public DateTime EmailUTCDate { get; set; }
        /// <summary>
        /// Each mail gets its own list; the Attachments string is set separately.
        /// </summary>
        public ArrayList AttachmentList { get; } = new ArrayList();
        public string Attachments { get; set; }

        public override string ToString()
        {
            // Null parts show as empty text, since string concatenation turns null into "".
            return "UID: " + UID + "; From: " + From + "; To: " + Recipients + "; CC: " + CC + "; Subject: " + Subject + "; Date: " + MessageDate;
        }
    }
}
