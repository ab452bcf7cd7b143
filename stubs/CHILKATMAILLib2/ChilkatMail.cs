// Stand-in for Chilkat's mail component (CHILKATMAILLib2, the licensed ChilkatMail ActiveX), which can't be had: the
// members that SOLDAREN calls. Its licence check stays in force: UnlockComponent takes no code (no key is made here),
// and a component that is not unlocked refuses every mail call, as the real one does: the call fails (null, -1) and
// LastErrorText says why. So no mail is ever read and no ChilkatEmail2 is made: that type is only its interface.
using System;

namespace CHILKATMAILLib2
{
    public interface ChilkatMailMan2
    {
        string MailHost { get; set; }
        int MailPort { get; set; }
        string PopUsername { get; set; }
        string PopPassword { get; set; }
        string LastErrorText { get; }
        int UnlockComponent(string unlockCode);
        int CheckMail();
        string[] GetUidls();
        ChilkatEmail2 FetchSingleHeaderByUidl(int numBodyLines, string uidl);
        ChilkatEmail2 FetchEmail(string uidl);
    }

    public class ChilkatMailMan2Class : ChilkatMailMan2
    {
        public string MailHost { get; set; }
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; }
        public string PopPassword { get; set; }
        public string LastErrorText { get; private set; } = "";

        /// <summary>The licence check: 1 when the unlock code is valid, which none is here</summary>
        public int UnlockComponent(string unlockCode)
        {
            LastErrorText = "UnlockComponent: the unlock code is not valid";
            return 0;
        }

        private T NotUnlocked<T>(string method, T failed)
        {
            LastErrorText = method + ": the component is not unlocked (UnlockComponent)";
            return failed;
        }

        /// <summary>The number of mails in the POP3 mailbox; -1 when it can't be read</summary>
        public int CheckMail()
        {
            return NotUnlocked("CheckMail", -1);
        }

        /// <summary>The UIDLs of the mails in the POP3 mailbox; null when it can't be read</summary>
        public string[] GetUidls()
        {
            return NotUnlocked<string[]>("GetUidls", null);
        }

        public ChilkatEmail2 FetchSingleHeaderByUidl(int numBodyLines, string uidl)
        {
            return NotUnlocked<ChilkatEmail2>("FetchSingleHeaderByUidl", null);
        }

        public ChilkatEmail2 FetchEmail(string uidl)
        {
            return NotUnlocked<ChilkatEmail2>("FetchEmail", null);
        }
    }

    public interface ChilkatEmail2
    {
        string uidl { get; }
        DateTime EmailDate { get; }
        DateTime LocalDate { get; }
        string From { get; }
        string subject { get; }
        string Body { get; }
        string LastErrorText { get; }
        int NumTo { get; }
        int NumCC { get; }
        int NumAttachments { get; }
        int NumRelatedItems { get; }
        int NumAttachedMessages { get; }
        string GetHeaderField(string fieldName);
        int HasHtmlBody();
        string GetHtmlBody();
        int HasPlainTextBody();
        int IsMultipartReport();
        string GetTo(int index);
        string GetCC(int index);
        string GetAttachmentFilename(int index);
        void SetAttachmentFilename(int index, string filename);
        int SaveAllAttachments(string dirPath);
        void DropAttachments();
        string GetRelatedFilename(int index);
        object GetRelatedData(int index);
        string GetRelatedContentID(int index);
        ChilkatEmail2 GetAttachedMessage(int index);
        int SaveEml(string path);
    }
}
