/*
 * Opens a session on a system database named by a session file by describing that file as a
 * one-row data store, reading tblProjects and wrapping each row in a VNProject held by a
 * ProjectCollection. Projects, OpenProject, Settings and GetDataStores all read state that
 * OpenTrustedSession sets, so a successful open must come first. On any failure that state is
 * cleared and false is returned. VNLogonInfoFile reads a service's user and session file from the
 * first z:row of an XML rowset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// MqCensusSessionCore: a session on the product's system database (the session file), which lists the
    /// projects, their features and the data stores of each project.
    /// </summary>
    public partial class MqCensusSessionCore
    {
        /// <summary>
        /// These are set by OpenTrustedSession and cleared by CloseSession, so they are null before
        /// a successful open and after a close.
        /// </summary>
        private VNDataStore _systemDataStore;
        private string _systemFolder;
        private ProjectCollection _projects;
        private ConfigurationItemManager _settings;

        public MqCensusSessionCore() { }

        public string UserName { get; private set; }

        /// <summary>
        /// Opens the session on the system database named by the session file, for the service's user.
        /// </summary>
        public bool OpenTrustedSession(string user, string cenSessionFile, string trustedKey)
        {
            try
            {
                if (String.IsNullOrEmpty(cenSessionFile) || !File.Exists(cenSessionFile))
                    throw new MqException("The session file " + cenSessionFile + " could not be found. The session cannot be opened");
                // This folder is the base that GetDataStores joins relative store locations to; a
                // relative session file is first resolved against the current directory.
                _systemFolder = Path.GetDirectoryName(Path.GetFullPath(cenSessionFile));
                // Builds in memory the name, location and type columns that the VNDataStore
                // constructor reads, because the system database has no row of its own to describe
                // it.
                DataTable info = new DataTable();
                info.Columns.Add("tName");
                info.Columns.Add("tLocation");
                info.Columns.Add("nDSType", typeof(int));
                info.Rows.Add(Path.GetFileNameWithoutExtension(cenSessionFile), Path.GetFullPath(cenSessionFile), (int)VNDataStore.DataStoreType.cenSystemDB);
                _systemDataStore = new VNDataStore(info.Rows[0]);
                DataSet projects = _systemDataStore.ExecuteQuery("SELECT * FROM [tblProjects] ORDER BY [nID]");
                // A query that fails returns no table, so the open stops here instead of going on
                // without projects.
                if (projects.Tables.Count == 0)
                    throw new MqException("The session file " + cenSessionFile + " holds no projects. The session cannot be opened");
                // UserName is set only after the projects were read, and CloseSession does not
                // clear it.
                UserName = user;
                _projects = new ProjectCollection(this, projects.Tables[0]);
                MqEventLog.LogInformation("MqCensusSessionCore.OpenTrustedSession, Session opened for " + user + " on " + cenSessionFile, MqEventLog.EventLogLevel.Verbose);
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Clears any state already set, so a half-opened session leaves no data store or
                // projects behind.
                CloseSession();
                return false;
            }
        }

        public void CloseSession()
        {
            _systemDataStore = null;
            _projects = null;
            _settings = null;
        }

        public ProjectCollection Projects
        {
            get { return _projects; }
        }

        public ConfigurationItemManager Settings
        {
            // Settings is created on first read and dropped by CloseSession, so the first read
            // after a new open builds a fresh one.
            get { return _settings ?? (_settings = new ConfigurationItemManager(this)); }
        }

        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            // This needs an open session, because Projects is null otherwise.
            return OpenProject(Projects.Get(template));
        }

        public VNProject OpenProject(int projectId)
        {
            return OpenProject(Projects.Get(projectId));
        }

        private VNProject OpenProject(VNProject project)
        {
            // When no project matches, null is returned unopened.
            if (project != null)
                project.Open();
            return project;
        }

        internal VNDataStore SystemDataStore
        {
            get { return _systemDataStore; }
        }

        /// <summary>
        /// The data stores of a project: its own and those of the whole system (nProjectID 0). A relative
        /// tLocation is a folder beside the system database.
        /// </summary>
        internal VNDataStoreCollection GetDataStores(int projectId)
        {
            MqDBTools404.CMqDataStoreCollection stores = new MqDBTools404.CMqDataStoreCollection();
            // Project 0 holds the system-wide stores, and the descending order puts the project's
            // own rows first; for projectId 7 the rows of 7 come before those of 0.
            DataSet rows = _systemDataStore.ExecuteQuery("SELECT * FROM [tblDataStores] WHERE [nProjectID] IN (0, " + projectId + ") ORDER BY [nProjectID] DESC");
            if (rows.Tables.Count == 0)
                throw new MqException("The data stores of project " + projectId + " could not be read");
            foreach (DataRow row in rows.Tables[0].Rows)
            {
                // The row is changed in place before VNDataStore reads it: Path.Combine keeps an
                // absolute location as it is, while a relative "Data" becomes the system folder
                // joined with "Data".
                row["tLocation"] = Path.Combine(_systemFolder, MqCenUtils.IfNull(row["tLocation"]));
                VNDataStore ds = new VNDataStore(row);
                stores.Add(ds.ID, ds.MQDataStore);
            }
            return new VNDataStoreCollection(stores);
        }
    }

    /// <summary>
    /// ProjectCollection: the projects of a session.
    /// </summary>
    public partial class ProjectCollection : IEnumerable
    {
        private readonly List<VNProject> _projects = new List<VNProject>();

        internal ProjectCollection(MqCensusSessionCore session, DataTable projects)
        {
            foreach (DataRow row in projects.Rows)
                _projects.Add(new VNProject(session, row));
        }

        public VNProject Get(VNProject.ProjTemplate template)
        {
            // Projects were loaded in nID order, so the one with the lowest ID wins when several
            // share a template.
            VNProject project = _projects.FirstOrDefault(p => p.TemplateID == template);
            if (project == null)
                MqEventLog.LogWarning("ProjectCollection.Get, No project of template " + template);
            return project;
        }

        public VNProject Get(int projectId)
        {
            // Unlike the template lookup, this logs no warning when nothing matches and simply
            // returns null.
            return _projects.FirstOrDefault(p => p.ID == projectId);
        }

        public IEnumerator GetEnumerator()
        {
            return _projects.GetEnumerator();
        }
    }

    /// <summary>
    /// VNLogonInfoFile: the logon of a service (CenService.xml, an ADO XML rowset): the user and the session file,
    /// both hex encoded.
    /// </summary>
    public partial class VNLogonInfoFile
    {
        public string User { get; private set; }
        public string CenSessionFile { get; private set; }

        public VNLogonInfoFile(string path)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("z", XML.NS_ROW);
                // Only the first row is read; a missing row or attribute throws, which is logged,
                // and the properties then stay null.
                XmlNode row = doc.SelectSingleNode("//z:row", ns);
                User = MqHexDecode.Decode(row.Attributes["tUser"].InnerText);
                CenSessionFile = MqHexDecode.Decode(row.Attributes["tSessionInfo"].InnerText);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public static string GetServiceLogonInfoFile()
        {
            // The file sits in a fixed service folder under the machine's common program files
            // folder.
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"PelsaVik\Service"), "CenService.xml");
        }
    }
}
