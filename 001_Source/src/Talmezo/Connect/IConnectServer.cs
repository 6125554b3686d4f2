using System.Runtime.InteropServices;

namespace Talmezo.Connect
{
    /// <summary>
    /// The Guid and the DispIds form the COM contract. Late-bound clients call members by number,
    /// so renumbering or reusing a DispId breaks them without a compile error. Numbers are grouped
    /// by hundreds: 1xx for DLL details, 2xx for the listener, 3xx shared by the session ID and the
    /// database members, 4xx for applications, and 5xx for notifications about the active lesson
    /// and storyboard. A new member should take an unused number in its group rather than shift
    /// existing ones. Applications and LaunchApplication expose the concrete AppDictionary and
    /// ConnectApp types, not their interfaces, so changes to those classes also reach COM callers.
    /// </summary>
    [Guid("C9481F43-EDBC-4516-98FD-F27FB3B7D8B9")]
    public interface IConnectServer
    {
        #region Server

        /// <summary>
        /// Gets the version of the DLL as a string, usually in the format "5.0.0".
        /// </summary>
        [DispId(101)]
        string DLLVersion { get; }

        /// <summary>
        /// Gets the filename of the currently executing DLL.
        /// </summary>
        [DispId(102)]
        string DLLFilename { get; }

        /// <summary>
        /// Gets the port assigned to this installation of ConnectAPI
        /// </summary>
        [DispId(201)]
        int Port { get; }

        /// <summary>
        /// Gets a value indicating whether or not the OS and database are supported by Talmezo Connect.
        /// </summary>
        [DispId(202)]
        bool IsSupported { get; }

        /// <summary>
        /// Instructs the ConnectAPI.dll to start listening on the designated port for browser communication
        /// </summary>
        [DispId(203)]
        void StartServer(int port);

        /// <summary>
        /// Instructs the ConnectAPI.dll to stop listening for browser communication
        /// </summary>
        [DispId(204)]
        void StopServer();

        #endregion

        #region Sessions

        /// <summary>
        /// Sets the current session ID to support multiple instances.
        /// </summary>
        [DispId(301)]
        string SessionID { get; set; }

        #endregion

        #region Database and FileSystem

        /// <summary>
        /// Instructs the ConnectAPI.dll to use the specified MBD file as an Access connection.
        /// </summary>
        [DispId(302)]
        void OpenDatabaseMDB(string filename, string currentUser, string currentMachine);

        /// <summary>
        /// Instructs the ConnectAPI.dll to use the specified MSSQL database as a backend.
        /// </summary>
        [DispId(303)]
        void OpenDatabaseSQL(string dataSource, string connectorCatalog, string connectorUsername, string connectorPassword,
            string contentCatalog, string currentUser, string currentMachine);

        /// <summary>
        /// Shares the 3xx group with OpenDatabaseMDB and OpenDatabaseSQL, its opening counterparts
        /// by name. It takes no arguments, so it needs no file or connection details.
        /// </summary>
        [DispId(304)]
        void CloseDatabase();

        /// <summary>
        /// Instructs the ConnectAPI to refresh the database connection, usually to reload lesson information.
        /// </summary>
        [DispId(305)]
        void ReloadDatabase();

        /// <summary>
        /// Gets a value indicating whether or not the ConnectAPI has a valid database that has been opened.
        /// </summary>
        [DispId(306)]
        bool DatabaseOpen { get; }

        /// <summary>
        /// Gets the title as written in the associated PNAME SQL table.
        /// </summary>
        [DispId(307)]
        string DatabaseTitle { get; }

        #endregion

        #region Applications

        /// <summary>
        /// Gets a collection of all registered applications that can communicate with this server.
        /// </summary>
        [DispId(401)]
        AppDictionary Applications { get; }

        /// <summary>
        /// Instructs the ConnectAPI to launch the specified application, passing the specified lesson/storyboard IDs as an http querystring
        /// </summary>
        [DispId(402)]
        void LaunchApplication(ConnectApp app, string lessonID, string sbid, int hWndParent);

        #endregion

        #region Server-Client Methods

        /// <summary>
        /// Gets the LID assigned to the current lesson being edited.
        /// </summary>
        [DispId(501)]
        string ActiveLessonID { get; }

        /// <summary>
        /// Gets or sets the SBID assigned to the current storyboard being edited.
        /// </summary>
        [DispId(502)]
        string ActiveSBID { get; set; }

        /// <summary>
        /// Notify the ConnectAPI of a new active lesson in the calling application, should be called immediately after opening each lesson
        /// </summary>
        [DispId(503)]
        void SetActiveLesson(string lessonID, string sbid);

        /// <summary>
        /// Notify the ConnectAPI of a new active storyboard in the calling application, should be called immediately after selecting a different storyboard
        /// </summary>
        [DispId(504)]
        void SetActiveStoryboard(string sbid);

        /// <summary>
        /// Notify the ConnectAPI that an overall lesson has changed
        /// </summary>
        [DispId(505)]
        void LessonUpdated(string lessonID);

        /// <summary>
        /// Notify the ConnectAPI that a single storyboard's LMML has changed
        /// </summary>
        [DispId(506)]
        void StoryboardUpdated(string lessonID, string sbid);

        /// <summary>
        /// Notify the ConnectAPI that a general configuration item for all courseware has changed
        /// </summary>
        [DispId(507)]
        void ConfigurationUpdated();

        #endregion
    }
}
