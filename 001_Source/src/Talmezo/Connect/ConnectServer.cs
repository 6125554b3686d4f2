/*
 * Hosts a local HTTP server for a content database and passes host requests and updates through
 * COM-visible events. Opening or closing a database goes through SetDatabase, which builds a new
 * ServerData and ApiProcessor and forwards their events to this class's events. The constructor
 * already sets an empty one, so data is never null. StartServer starts an asynchronous accept
 * loop: OnContext queues the next accept and hands each request to ProcessContext on the thread
 * pool. Calls about the active lesson and about updates become notifications pushed to every held
 * subscriber.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Talmezo.DB;

namespace Talmezo.Connect
{
  /// <summary>
  /// These delegates use ref parameters so a host handler can fill in the requested XML or image
  /// path; SetDatabase copies the value out of the event arguments, passes it by ref and writes the
  /// result back.
  /// </summary>
  public delegate void ConnectServer_LessonXMLRequestEventHandler(string LessonID, ref string LessonXML);
  public delegate void ConnectServer_StoryboardXMLRequestEventHandler(string SBID, ref string SBXML);
  public delegate void ConnectServer_UpdateLessonXMLEventHandler(string LessonXML);
  public delegate void ConnectServer_UpdateStoryboardXMLEventHandler(string StoryboardXML);
  public delegate void ConnectServer_SelectStoryboardEventHandler(string SBID);
  public delegate void ConnectServer_CanvasImageRequestEventHandler(string LessonID, string SBID, int Scale, ref string ImagePath);

  /// <summary>
  /// The Connect server that the host loads: it opens the content database and serves it over HTTP on localhost
  /// </summary>
  [ClassInterface(ClassInterfaceType.None), Guid("7CD8A3CC-C9C7-463D-B2A6-4437746BC770"), ComSourceInterfaces(typeof(ConnectServer_Events))]
  public class ConnectServer : IConnectServer
  {
    #region Fields
    protected HttpListener listener;
    internal SubscriberDictionary subscribers = new SubscriberDictionary();
    internal ServerData data;
    internal ApiProcessor api;
    #endregion

    #region Events (ConnectServer_Events)
    public event ConnectServer_LessonXMLRequestEventHandler LessonXMLRequest;
    public event ConnectServer_StoryboardXMLRequestEventHandler StoryboardXMLRequest;
    public event ConnectServer_UpdateLessonXMLEventHandler UpdateLessonXML;
    public event ConnectServer_UpdateStoryboardXMLEventHandler UpdateStoryboardXML;
    public event ConnectServer_SelectStoryboardEventHandler SelectStoryboard;
    public event ConnectServer_CanvasImageRequestEventHandler CanvasImageRequest;
    #endregion

    /// <summary>
    /// Setting an empty database here keeps data non-null, so DatabaseOpen, ActiveLessonID and the
    /// rest work before any database is opened; Port is still 0 at this point.
    /// </summary>
    public ConnectServer() {
      this.SetDatabase(null);
    }

    #region Server
    public string DLLVersion {
      get {
        Version version = typeof(ConnectServer).Assembly.GetName().Version;
        return $"{version.Major}.{version.Minor}.{version.Build}";
      }
    }

    public string DLLFilename {
      get { return typeof(ConnectServer).Assembly.Location; }
    }

    public int Port { get; protected set; }

    public bool IsSupported {
      get { return this.DatabaseOpen && this.data.ContentDB.SupportsTalk; }
    }

    public void StartServer(int port) {
      // Stopping first lets a second StartServer replace a running listener, after its subscribers
      // have been sent "shutdown".
      this.StopServer();

      this.Port = port;
      this.data.Port = port;
      this.listener = new HttpListener();
      this.listener.Prefixes.Add($"http://localhost:{port}/");
      this.listener.Start();
      // Only one accept is pending at a time; each completed accept queues the next one in
      // OnContext.
      this.listener.BeginGetContext(this.OnContext, this.listener);
    }

    public void StopServer() {
      if (this.listener == null) {
        return;
      }

      // Subscribers hear "shutdown" while the listener is still open; closing it then ends the
      // pending accept, which OnContext treats as the listener having stopped.
      this.subscribers.NotifyAll("shutdown");
      this.listener.Close();
      this.listener = null;
    }
    #endregion

    #region Sessions
    public string SessionID {
      get { return SystemInformation.SessionID; }
      set { SystemInformation.SessionID = value; }
    }
    #endregion

    #region Database
    public void OpenDatabaseMDB(string filename, string currentUser, string currentMachine) {
      this.SetDatabase(new MDBContentDatabase(filename, currentUser, currentMachine));
    }

    public void OpenDatabaseSQL(string dataSource, string connectorCatalog, string connectorUsername, string connectorPassword,
        string contentCatalog, string currentUser, string currentMachine) {
      // The SQLContentDatabase constructor queries the connector at once, so a failure throws here
      // before SetDatabase runs, and the previous data stays in place.
      var connector = new SQLConnectorDatabase(dataSource, connectorCatalog, connectorUsername, connectorPassword);
      this.SetDatabase(new SQLContentDatabase(connector, contentCatalog, currentUser, currentMachine));
    }

    public void CloseDatabase() {
      this.SetDatabase(null);
    }

    public void ReloadDatabase() {
      if (this.DatabaseOpen) {
        // Passes the same ContentDB back to the current data instead of calling SetDatabase, so
        // running applications are not closed.
        this.data.UpdateDatabase(this.data.ContentDB);
      }
    }

    public bool DatabaseOpen {
      get { return this.data.ContentDB != null && this.data.ContentDB.DatabaseValid; }
    }

    public string DatabaseTitle {
      get { return this.data.ContentDB == null ? "" : this.data.ContentDB.Title; }
    }
    #endregion

    #region Applications
    public AppDictionary Applications {
      get { return this.data.Applications; }
    }

    public void LaunchApplication(ConnectApp app, string lessonID, string sbid, int hWndParent) {
      this.data.RunningApplications.StartInstance(this.data, app, lessonID, sbid, hWndParent);
    }
    #endregion

    #region Server-Client Methods
    public string ActiveLessonID {
      get { return this.data.ActiveLesson == null ? "" : this.data.ActiveLesson.LessonID; }
    }

    public string ActiveSBID {
      get { return this.data.ActiveLesson == null ? "" : this.data.ActiveLesson.SBID; }
      set {
        // With no active lesson the new storyboard is dropped, and ActiveSBID keeps reading "".
        if (this.data.ActiveLesson != null) {
          this.data.ActiveLesson.SBID = value;
        }
      }
    }

    public void SetActiveLesson(string lessonID, string sbid) {
      // The lesson must be set before the storyboard because ActiveSBID writes into the active
      // lesson; the notification goes out whatever ActiveLesson ends up being.
      this.data.ActiveLesson = this.data.GetLessonInfo(lessonID);
      this.ActiveSBID = sbid;
      this.subscribers.NotifyAll(new Notification("setactivelesson", "lessonid", lessonID, "sbid", sbid));
    }

    public void SetActiveStoryboard(string sbid) {
      this.ActiveSBID = sbid;
      this.subscribers.NotifyAll(new Notification("setactivestoryboard", "sbid", sbid));
    }

    public void LessonUpdated(string lessonID) {
      this.subscribers.NotifyAll(new Notification("lessonupdated", "lessonid", lessonID));
    }

    public void StoryboardUpdated(string lessonID, string sbid) {
      this.subscribers.NotifyAll(new Notification("storyboardupdated", "lessonid", lessonID, "sbid", sbid));
    }

    public void ConfigurationUpdated() {
      // Reloads first so the notification carries the title after the reload, or "" when no
      // database is set.
      this.ReloadDatabase();
      this.subscribers.NotifyAll(new Notification("configurationupdated", "database", this.DatabaseTitle));
    }
    #endregion

    #region Private Methods
    /// <summary> Makes the server data (and its API processor) for a database, or for none; running applications of the old data close. </summary>
    protected void SetDatabase(ContentDatabase contentDB) {
      // Applications started against the old data are closed before that data is replaced.
      if (this.data != null) {
        this.data.RunningApplications.CloseAll();
      }

      // The new data keeps the current Port; contentDB may be null, as it is from the constructor
      // and from CloseDatabase.
      var data = new ServerData(this.Port, contentDB);
      data.LessonXmlRequest += (sender, e) => {
        // The value is copied to a local because a property cannot be passed by ref; with no
        // handler the original value is written back unchanged.
        string xml = e.LessonXml;
        this.LessonXMLRequest?.Invoke(e.LessonID, ref xml);
        e.LessonXml = xml;
      };
      data.StoryboardXmlRequest += (sender, e) => {
        string xml = e.StoryboardXml;
        this.StoryboardXMLRequest?.Invoke(e.SBID, ref xml);
        e.StoryboardXml = xml;
      };

      var api = new ApiProcessor(data);
      api.UpdateLessonXml += (sender, e) => this.UpdateLessonXML?.Invoke(e.LessonXml);
      api.UpdateStoryboardXml += (sender, e) => this.UpdateStoryboardXML?.Invoke(e.StoryboardXml);
      api.SelectStoryboard += (sender, e) => this.SelectStoryboard?.Invoke(e.SBID);
      api.CanvasImageRequest += (sender, e) => {
        string path = e.ImagePath;
        this.CanvasImageRequest?.Invoke(e.LessonID, e.SBID, e.Scale, ref path);
        e.ImagePath = path;
      };

      // Each field is assigned only after its handlers are attached, so requests never see it
      // before it is wired.
      this.data = data;
      this.api = api;
    }

    /// <summary> Takes the next request and serves this one on its own task, so a held subscriber never blocks others. </summary>
    protected void OnContext(IAsyncResult result) {
      var listener = (HttpListener)result.AsyncState;
      HttpListenerContext context;
      try {
        context = listener.EndGetContext(result);
        // The next accept is queued before this request is handled, so a long-held subscription
        // does not stop new connections.
        listener.BeginGetContext(this.OnContext, listener);
      } catch (Exception) {
        return; // the listener was stopped
      }

      Task.Run(() => this.ProcessContext(context));
    }

    /// <summary> Routes a request: subscriptions are held open, then API calls, then files; anything else is 404. </summary>
    protected void ProcessContext(HttpListenerContext context) {
      // Reads data once so that a SetDatabase call during the request cannot switch databases
      // partway through the checks below.
      ServerData data = this.data;
      var request = new HttpListenerProcessorRequest(context.Request);
      var response = new HttpListenerProcessorResponse(context.Response);

      try {
        if (SubscriberDictionary.IsSubscribeRequest(context.Request, data)) {
          // The response is kept by the subscriber list and left open, so this path returns before
          // the Close at the end.
          this.subscribers.Add(response, ConnectDiagnostics.ClientPort(context.Request));
          return;
        }

        // Checked only after IsSubscribeRequest fails, so a malformed subscribe gets a 400 instead
        // of a 404.
        if (SubscriberDictionary.IsBadSubscribeRequest(context.Request)) {
          response.StatusCode = 400;
          response.StatusDescription = "subscribe requires a query string.";
        } else if (ApiProcessor.IsApiRequest(request)) {
          // API and file requests return here, so the Close below does not run for them.
          this.api.ProcessRequest(request, response);
          return;
        } else if (data.Course != null && FilesystemProcessor.IsFilesystemRequest(request, data)) {
          new FilesystemProcessor(data).ProcessRequest(request, response);
          return;
        } else {
          response.StatusCode = 404;
          response.StatusDescription = $"'{context.Request.Url.AbsolutePath}' was not found.";
        }
      } catch (Exception e) {
        // Any exception from routing or processing becomes a 500, with the exception message as
        // the status description.
        response.StatusCode = 500;
        response.StatusDescription = e.Message;
      }

      context.Response.Close();
    }
    #endregion
  }
}
