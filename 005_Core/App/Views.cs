using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// Token: the logon token of the census web app (/connect) that a request carries, as its query value or cookie
    /// Token; "" when it carries none.
    /// </summary>
    public static class Token
    {
        public const string NAME = "Token";

        public static string Get(HttpRequestBase request)
        {
            return MqCenUtils.IfNull(request.QueryString[NAME] ?? request.Cookies[NAME]?.Value);
        }
    }

    /// <summary>
    /// LogonURL: the query values of the census web app's logon: Project (name), View (ID or name of a view of
    /// tblViews), Token and Issue (a record ID).
    /// </summary>
    public static class LogonURL
    {
        /// <summary>The query string with the values given (those not "") set in it</summary>
        public static string GetQS(string queryString, string project, string view, string token, string issue)
        {
            NameValueCollection qs = HttpUtility.ParseQueryString(queryString ?? "");
            string[] names = { "Project", "View", Token.NAME, "Issue" };
            string[] values = { project, view, token, issue };
            for (int i = 0; i < names.Length; i++)
            {
                if (!string.IsNullOrEmpty(values[i]))
                    qs[names[i]] = values[i];
            }
            return qs.ToString();
        }

        public static string GetProject(HttpRequestBase request)
        {
            return MqCenUtils.IfNull(request.QueryString["Project"]);
        }

        public static string GetIssue(HttpRequestBase request)
        {
            return MqCenUtils.IfNull(request.QueryString["Issue"]);
        }

        /// <summary>The ID and name of the request's view; 0 when there is no such view</summary>
        public static int GetView(MqCensusSessionCore session, HttpRequestBase request, ref string viewName)
        {
            string view = MqCenUtils.IfNull(request.QueryString["View"]);
            DataTable found = session.DataStore(VNDataStore.DataStoreType.cenSystemDB).ExecuteQuery("SELECT [nID], [tName] FROM [tblViews] WHERE [nID] = "
                + MqCenUtils.IfNullL(view) + " OR [tName] = " + VNString.SurroundSingleQuote(view.Replace("'", "''")) + " ORDER BY [nID]").Tables[0];
            if (found.Rows.Count == 0)
                return 0;
            viewName = MqCenUtils.IfNull(found.Rows[0]["tName"]);
            return MqCenUtils.IfNullL(found.Rows[0]["nID"]);
        }
    }

    /// <summary>
    /// ViewSession: a view of a project that the census web app opened with a logon token (tblViewSessions).
    /// </summary>
    public class ViewSession
    {
        public int ID { get; set; }
        public string Token { get; set; }
        public string Project { get; set; }
        public int View { get; set; }
    }

    public class ViewSessionMgr
    {
        private readonly VNDataStore _system;

        public ViewSessionMgr(MqCensusSessionCore session)
        {
            _system = session.DataStore(VNDataStore.DataStoreType.cenSystemDB);
        }

        /// <summary>The view sessions of the token, oldest first</summary>
        public List<ViewSession> Find(string token)
        {
            return _system.ExecuteQuery("SELECT * FROM [tblViewSessions] WHERE [tToken] = " + VNString.SurroundSingleQuote(token.Replace("'", "''")) + " ORDER BY [nID]")
                .Tables[0].Rows.Cast<DataRow>().Select(r => new ViewSession { ID = MqCenUtils.IfNullL(r["nID"]), Token = token, Project = MqCenUtils.IfNull(r["tProject"]), View = MqCenUtils.IfNullL(r["nViewID"]) }).ToList();
        }

        /// <summary>A new view session of the same token, project and view</summary>
        public ViewSession Create(ViewSession from)
        {
            ViewSession created = new ViewSession { ID = MqCenUtils.IfNullL(_system.ExecuteScalar("SELECT MAX([nID]) FROM [tblViewSessions]")) + 1, Token = from.Token, Project = from.Project, View = from.View };
            _system.ExecuteNonQuery("INSERT INTO [tblViewSessions] ([nID], [tToken], [tProject], [nViewID]) VALUES (" + created.ID + ", "
                + VNString.SurroundSingleQuote(created.Token.Replace("'", "''")) + ", " + VNString.SurroundSingleQuote(created.Project.Replace("'", "''")) + ", " + created.View + ")");
            return created;
        }
    }

    public class ViewSessionDispatcher
    {
        private readonly HttpRequest _request;

        public ViewSessionDispatcher(MqCensusSessionCore session, HttpRequest request)
        {
            _request = request;
        }

        /// <summary>The census web app's page of the view session on the request's host, with the query string</summary>
        public string URL(ViewSession viewSession, string queryString)
        {
            return _request.Url.GetLeftPart(System.UriPartial.Authority) + "/connect/view.asp?VS=" + viewSession.ID + (string.IsNullOrEmpty(queryString) ? "" : "&" + queryString);
        }
    }

    /// <summary>
    /// DisplayPic: the "Icon or Display Pic" of a census view (tDisplayPic of tblViews) for a record: the path of an
    /// image file, an address, or [Field] for the picture that the record holds in that field. The view's own value is
    /// read once into the list of defaults.
    /// </summary>
    public class DisplayPic
    {
        public enum PathType
        {
            File = 1,
            URL = 2
        }

        private readonly VNProject _project;
        private readonly int _recordID;
        private readonly int _viewID;
        private readonly List<ViewDisplayPic> _defaults;

        public DisplayPic(VNProject project, int recordID, int viewID, List<ViewDisplayPic> defaults)
        {
            _project = project;
            _recordID = recordID;
            _viewID = viewID;
            _defaults = defaults;
        }

        /// <summary>The record's picture in the view; null when it has none</summary>
        public ViewDisplayPic Get()
        {
            ViewDisplayPic viewPic;
            lock (_defaults)
            {
                viewPic = _defaults.Find(p => p.ViewID == _viewID);
                if (viewPic == null)
                {
                    viewPic = new ViewDisplayPic { ViewID = _viewID, Path = MqCenUtils.IfNull(_project.Session.DataStore(VNDataStore.DataStoreType.cenSystemDB).ExecuteScalar("SELECT [tDisplayPic] FROM [tblViews] WHERE [nID] = " + _viewID)) };
                    _defaults.Add(viewPic);
                }
            }
            string path = viewPic.Path;
            if (path.StartsWith("[") && path.EndsWith("]"))
                path = MqCenUtils.IfNull(_project.Records.GetRecord(_recordID).GetFieldValue(_project.Fields.GetField(new DeclaredDtsField(0, path.Trim('[', ']')))));
            if (path == "")
                return null;
            return new ViewDisplayPic { ViewID = _viewID, Path = path, PathType = File.Exists(path) ? PathType.File : PathType.URL };
        }
    }

    public class ViewDisplayPic
    {
        public int ViewID { get; set; }
        public DisplayPic.PathType PathType { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// WebView: a web view of a project, whose attributes (tblWebViewAttributes of the project's definitions) are an XML
    /// template (waXMLData, [Column] standing for a column's value) and the SQL of its data (waSQLData, %1 standing for
    /// the record's ID).
    /// </summary>
    public class WebView
    {
        public WebView(VNProject project)
        {
            Attributes = new WebViewAttributeCollection(this, project);
        }

        public int ID { get; set; }

        public WebViewAttributeCollection Attributes { get; private set; }
    }

    public class WebViewAttributeCollection
    {
        public enum Attribute
        {
            waXMLData = 1,
            waSQLData = 2
        }

        private readonly WebView _view;
        private readonly VNProject _project;

        public WebViewAttributeCollection(WebView view, VNProject project)
        {
            _view = view;
            _project = project;
        }

        /// <summary>The value of the attribute; "" when the view has none</summary>
        public string GetValue(Attribute attribute)
        {
            return MqCenUtils.IfNull(_project.VNDataStores.Get((int)VNDataStore.DataStoreType.cenDef).ExecuteScalar("SELECT [tValue] FROM [tblWebViewAttributes] WHERE [nViewID] = "
                + _view.ID + " AND [nAttributeID] = " + (int)attribute));
        }
    }
}
