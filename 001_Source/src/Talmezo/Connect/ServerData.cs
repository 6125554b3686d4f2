using System;
using System.Collections.Concurrent;
using System.Xml;
using System.Text;

using Talmezo.Components;
using Talmezo.DB;
using Talmezo.Persistence;

namespace Talmezo.Connect
{
  /// <summary>
  /// Class that holds Server Data that needs to shared between the HTTP Listener instances and the Connect object
  /// </summary>
  internal class ServerData
  {
    #region Properties

    /// <summary>
    /// Port the The Connect HTTP Server Listens On
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Handles Connecting to the Talmezo Connect Database
    /// </summary>
    public SQLConnectorDatabase ConnectorDB { get; protected set; }

    /// <summary>
    /// The latest ContentDatabase created
    /// </summary>
    public ContentDatabase ContentDB { get; protected set; }

    /// <summary>
    /// The Course Description
    /// </summary>
    public CourseDescription Course { get; protected set; }

    /// <summary>
    /// Project's Properties
    /// </summary>
    public PersistedPropertiesCollection ProjectProperties { get; protected set; }

    /// <summary>
    /// List of Applications that can be used on the shell
    /// </summary>
    public AppDictionary Applications { get; protected set; }

    /// <summary>
    /// List of Applications that are currently open
    /// </summary>
    public InstanceDictionary RunningApplications { get; protected set; }

    /// <summary>
    /// Information about the lessons requested so far, keyed by lesson ID
    /// </summary>
    public ConcurrentDictionary<string, LessonInfo> Lessons { get; protected set; }

    /// <summary>
    /// Starts as null and is only ever set from outside this class.
    /// </summary>
    public LessonInfo ActiveLesson { get; set; }

    #endregion

    #region Events

    //Fires when a lesson xml is requested by the server
    public event LessonXmlRequestEventHandler LessonXmlRequest;

    //Fires when a Storyboard xml is requested by the server
    public event StoryboardXmlRequestEventHander StoryboardXmlRequest;

    #endregion

    #region Public Methods

    /// <summary>
    /// Creates a new instance of the ServerData class
    /// </summary>
    /// <param name="port">Port the HTTP Server is listening on</param>
    /// <param name="contentDB">Reference to the CDB being used by the talmezo data kernel.</param>
    public ServerData(int port, ContentDatabase contentDB) {
      this.Port = port;

      this.ContentDB = contentDB;

      // ConnectorDB is set only for SQL content databases. Any other kind leaves it null.
      if (contentDB is SQLContentDatabase) {
        this.ConnectorDB = ((SQLContentDatabase)contentDB).Connector;
      }

      // With a null or invalid database, Course and ProjectProperties stay null, and AppDictionary
      // below receives null properties.
      if (contentDB != null && contentDB.DatabaseValid) {
        this.Course = contentDB.Course.GetCourseDescription(true, true);

        this.ProjectProperties = this.Course.ProjectProperties;
      }

      this.Applications = new AppDictionary(this.ProjectProperties);
      this.RunningApplications = new InstanceDictionary();
      this.Lessons = new ConcurrentDictionary<string, LessonInfo>();
      this.ActiveLesson = null;
    }

    /// <summary>
    /// Unlike the constructor, this dereferences contentDB and its course without a null or
    /// DatabaseValid check. LessonInfo entries already in Lessons and the Applications dictionary
    /// are not rebuilt.
    /// </summary>
    public void UpdateDatabase(ContentDatabase contentDB) {
      this.ContentDB = contentDB;
      this.ConnectorDB = contentDB is SQLContentDatabase ? ((SQLContentDatabase)contentDB).Connector : null;
      this.Course = contentDB.Course.GetCourseDescription(true, true);
      this.ProjectProperties = this.Course.ProjectProperties;
    }

    /// <summary> Gets the specified lesson, this is created if needed. </summary>
    /// <param name="lessonID">ID of the lesson</param>
    /// <returns>The LessonInfo for the lesson</returns>
    public LessonInfo GetLessonInfo(string lessonID) {
      // A null or empty ID returns null, not a LessonInfo.
      if (string.IsNullOrEmpty(lessonID)) {
        return null;
      }

      if (this.Lessons.ContainsKey(lessonID)) {
        return this.Lessons[lessonID];
      } else {
        // Two threads can each build a LessonInfo for a new ID. GetOrAdd returns whichever was
        // stored first, so all callers share one instance per ID.
        var info = new LessonInfo(lessonID, this);
        return this.Lessons.GetOrAdd(lessonID, info);
      }
    }

    /// <summary> Gets the specified running instance. </summary>
    /// <param name="instanceID">ID of the instance</param>
    /// <returns>The AppInstance for the AppShell, or null if it is not running</returns>
    public AppInstance GetInstance(string instanceID) {
      if (string.IsNullOrEmpty(instanceID)) {
        return null;
      }

      if (this.RunningApplications.ContainsKey(instanceID)) {
        return this.RunningApplications[instanceID];
      }

      return null;
    }

    /// <summary> Gets the instance for the specified request. </summary>
    /// <param name="request">Request to retrieve the instanceID from</param>
    /// <returns>The AppInstance for the AppShell</returns>
    public AppInstance GetInstance(IProcessorRequest request) {
      // request.GetInstanceID picks the ID. The result is null when no matching instance is
      // running.
      return this.GetInstance(request.GetInstanceID(this));
    }



    /// <summary>
    /// Returns the Lesson Xml for a lesson
    /// </summary>
    /// <param name="lessonID">Lesson ID</param>
    /// <returns>XmlElement containing the LessonXml</returns>
    public XmlElement GetLessonXml(string lessonID, bool optimize, bool format) {
      //get the lesson...
      LessonInfo info = this.GetLessonInfo(lessonID);

      //is lesson null?
      if (info == null || !info.Exists) {
        // An unknown lesson gets a placeholder Lesson that uses the ID for all four string
        // arguments. It is never optimized or formatted.
        Lesson lsn = new Lesson(lessonID, lessonID, lessonID, lessonID, true);
        return lsn.ToXml(null, false, true);
      } else {
        //perform the LessonXmlRequest
        LessonXmlRequestEventArgs args = new LessonXmlRequestEventArgs(lessonID, "");
        // Handlers may supply XML in args. The database lookups below use args.LessonID, not the
        // lessonID argument.
        if (this.LessonXmlRequest != null) {
          this.LessonXmlRequest(this, args);
        }

        //get the lesson
        Lesson lsn = null;
        if (string.IsNullOrEmpty(args.LessonXml)) {
          lsn = this.ContentDB.Lessons.GetLesson(args.LessonID);
        } else {
          try {
            // Handler XML that fails to parse falls back to the database copy.
            lsn = Lesson.FromXml(args.LessonXml);
          } catch {
            lsn = this.ContentDB.Lessons.GetLesson(args.LessonID);
          }
        }

        //optomize if needed
        if (optimize) {
          // Optimization runs before formatting, so formatted output shows the optimized lesson.
          Optimizer.OptimizeLesson(lsn, this.ProjectProperties);
        }

        if (format) {
          //format the xml if needed
          XmlFormatter.AddLessonTokensIfNeeded(lsn, this.ContentDB, this.ProjectProperties);
          // Tokens are added to the lesson first so the formatter sees them.
          XmlDocument xml = XmlFormatter.GetFormattedXml(lsn, this.ProjectProperties);
          return xml.DocumentElement;
        }

        return lsn.ToXml(null, false, true);
      }
    }

    /// <summary>
    /// Returns the Storyboard Xml for a storyboard
    /// </summary>
    /// <param name="sbid">Storyboard ID</param>
    /// <returns>XmlElement containing the StoryboardXml</returns>
    public XmlElement GetSBXml(string sbid) {
      //perform the StoryBoardXmlRequest
      StoryboardXmlRequestEventArgs args = new StoryboardXmlRequestEventArgs(sbid, "");
      // With no handler, or a blank reply, the result is null. Storyboards have no database
      // fallback.
      if (this.StoryboardXmlRequest != null) {
        this.StoryboardXmlRequest(this, args);
      }

      if (string.IsNullOrWhiteSpace(args.StoryboardXml)) {
        return null;
      } else {
        try {
          // Parsing and re-serializing rejects unparseable XML, which returns null.
          return Storyboard.FromXml(args.StoryboardXml).ToXml(null, true);
        } catch {
          return null;
        }
      }
    }



    /// <summary> Strips illegal charachters out of a string. </summary>
    /// <param name="message">String to strip illegal charachters from.</param>
    /// <returns>The passed in string with all of the illegal charachters removed.</returns>
		public static string StripControlChars(string message) {
      // Null becomes an empty string.
      if (message == null) {
        return "";
      }
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < message.Length; i++) {
        // Only the low byte is tested, while the original char is what gets appended. U+0109 tests
        // as 9 (tab) and is kept; U+0100 tests as 0 and is dropped.
        char c = (char)(255 & message[i]);
        if (c > 31 || c == '\t') { // Ignore control characters
          if (c != 127) {	// Ignore DEL
            sb.Append(message[i]);
          }
        }
      }
      return sb.ToString();
		}

    /// <summary> Formats XML good enough for printing in a log message. </summary>
    /// <param name="element">XML element to format.</param>
    /// <returns>The XML in a formatted, human legible format.</returns>
    public static string FormatXml(XmlElement element) {
      if (element == null) {
        return "";
      }

      StringBuilder builder = new StringBuilder();
      XmlWriterSettings settings = new XmlWriterSettings();
      settings.OmitXmlDeclaration = true;
      settings.Indent = true;
      // No XML declaration is written and each attribute gets its own line, so large elements stay
      // readable in logs.
      settings.NewLineOnAttributes = true;
      using (XmlWriter writer = XmlWriter.Create(builder, settings)) {
        element.WriteTo(writer);
      }
      return builder.ToString();
    }
    #endregion
  }
}
