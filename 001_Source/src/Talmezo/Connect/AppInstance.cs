namespace Talmezo.Connect
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using Talmezo.Components;
    using Talmezo.Tools;

    /// <summary>
    /// The class manages an instances of an application.
    /// </summary>
    internal class AppInstance
    {
        //  This handles the (electronic) action (heh) of an instance.
        protected Process instanceProcess;

        //  Universal unique identifier for the application.
        public string ApplicationID { get; protected set; }

        //  Universal unique identifier for this particular instance.
        public string InstanceID { get; protected set; }

        //  Identifier of the lesson that owns/is using/needs this instance.
        public string LessonID { get; protected set; }

        //  This is only important for a preview.
        public string SBID { get; set; }

        //  Data associated with the application instance.
        public ServerData Data { get; protected set; }

        //  The (app) metadata associated with the instance.
        public ConnectApp Prototype { get; protected set; }

        //  Common system metadata for quick reference and export as needed.
        public Detokenizer Detokenizer { get; protected set; }

        //  Instance of the application's folder and main file.
        public string ApplicationPath { get; protected set; }
        public string ApplicationFile { get; protected set; }

        //  Fully qualified path and action file for the application [for running as an executable only].
        public string ApplicationExecutable { get; protected set; }

        //  URL associated with the particular instance.  Only passed
        //  to the application if it is actually an internal browser.
        public string ApplicationUrl { get; protected set; }
        public string ApplicationPathUrl { get; protected set; }

        public string InstancePathUrl { get; protected set; }

        //  For an internal browser, well, the shell tries to handle
        //  some of the difference to make development easier.  The
        //  shell is only used for a real data application instance.
        public string ShellID { get; protected set; }
        public string ShellPath { get; protected set; }
        public string ShellFile { get; protected set; }
        public string ShellUrl { get; protected set; }

        //  To implement modality, we're going to take advantage of the
        //  win32 calls that allow the caller to make a window into a
        //  modal window for another parent window handle.  So, when we
        //  try to start an application, it is going to require that
        //  we know our own HWND so we can set the child window relationship
        //  (again to implement modality).
        public int hWndParent { get; protected set; }

        /// <summary>
        /// The prototype and data must be non-null because both are dereferenced here. Every URL is
        /// built now, so a later change of data.Port is not reflected.
        /// </summary>
        public AppInstance(ServerData data, ConnectApp prototype, string lessonID, string sbid, int hwndParent)
        {
            //
            //  Setup the basic information for the application.
            //
            this.Data = data;
            this.Prototype = prototype;
            this.ApplicationID = prototype.ApplicationID;

            //
            //  Construct the detokenizer (cache it for other uses).
            //
            this.Detokenizer = new Detokenizer(lessonID, data.Course, data.ContentDB);
            // Export tokens must be added before any string below is detokenized.
            this.Detokenizer.AddExportTokens();

            //  Let's uniquely identify every application instance that
            //  runs on the server.
            this.InstanceID = Guid.NewGuid().ToString("D");
            this.LessonID = lessonID;
            this.SBID = sbid;
            this.hWndParent = hwndParent;
            
            //
            //  Now initialize all the data associated with this application instance.
            //
            this.ApplicationPath = "";
            this.ApplicationFile = "";
            this.ApplicationExecutable = "";

            this.ApplicationUrl = "";

            this.ShellID = "";
            this.ShellPath = "";
            this.ShellFile = "";
            this.ShellUrl = "";

            //
            //  And make sure all this data gets built correctly.
            //
            string application;
            // Separators are normalized before detokenizing, so slashes inside token values are
            // left as they are.
            application = this.Prototype.ApplicationFilename.Replace('/', Path.DirectorySeparatorChar);
            application = this.Detokenizer.DetokenizeString(application);

            // A blank result leaves path and file empty, and ApplicationUrl then ends in "/".
            if (String.IsNullOrWhiteSpace(application) == false)
            {
                this.ApplicationPath = System.IO.Path.GetDirectoryName(application);
                this.ApplicationFile = System.IO.Path.GetFileName(application);
            }

            this.ApplicationUrl = String.Format(@"http://localhost:{0}/{1}/{2}", data.Port, this.InstanceID, this.ApplicationFile);
            this.ApplicationExecutable = application;

            // This is keyed by ApplicationID, so it is shared by every instance of the same app,
            // unlike InstancePathUrl.
            this.ApplicationPathUrl = String.Format(@"http://localhost:{0}/{1}/", data.Port, this.ApplicationID);

            this.InstancePathUrl = String.Format(@"http://localhost:{0}/{1}/", data.Port, this.InstanceID);

            // The shell gets its own guid, separate from InstanceID, so preview URLs don't reveal
            // the instance path.
            this.ShellID = System.Guid.NewGuid().ToString("D");
            this.ShellPath = this.Detokenizer.Tokens.GetString(@"%SHELL_SOURCE_PATH%", "");
            this.ShellFile = this.Prototype.PreviewFilename;
            // EscapeUriString turns a space in ShellFile into %20.
            this.ShellUrl = String.Format(@"http://localhost:{0}/{1}/{2}", data.Port, this.ShellID, System.Uri.EscapeUriString(this.ShellFile));
        }

        /// <summary>
        /// Opens the instance of the application.
        /// </summary>
        /// <remarks>
        /// The idea was to make it look like the application was being run
        /// as a modal window.  Unfortunately in the world of HTML5, there
        /// is no API to make modality in a web browser.  Also unfortunate
        /// was the lack of APIs to have consistent capabilities across all
        /// browser controls that might be used.  There's a toned down version
        /// in the browsers for process management and interprocess
        /// communication.
        /// </remarks>
        public void Start()
        {
            // Only executables keep a process, so this guard only stops a second launch of an
            // executable. Browser types launch again on every call.
            if (this.Started == true)
            {
                return;
            }

            switch(this.Prototype.ApplicationType)
            {
                case AppTypes.Executable:
                    try
                    {
                        ProcessStartInfo startInfo;
                        startInfo = new ProcessStartInfo(this.ApplicationExecutable);
                        // The executable receives "port instanceID hwnd", for example "8080 <guid>
                        // 1234".
                        startInfo.Arguments = String.Format(@"{0} {1} {2}", this.Data.Port, this.InstanceID, this.hWndParent);
                        startInfo.WorkingDirectory = this.ApplicationPath;

                        this.instanceProcess = new Process
                                               {
                                                   StartInfo = startInfo,

                                                   EnableRaisingEvents = true
                                               };

                        // The handler is attached before Start, so an immediate exit is still
                        // seen. Exited arrives on a thread-pool thread, so Stop and Closed can run
                        // off the UI thread.
                        this.instanceProcess.Exited += OnInstanceEnding;
                        this.instanceProcess.Start();
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            String.Format("Unable to launch process '{0}'.\n{1}.", this.ApplicationExecutable, ex.Message),
                            "Application Error",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Exclamation);

                        this.Stop();
                    }
                    break;

                case AppTypes.ExternalBrowser:
                    try
                    {
                        ProcessStartInfo startInfo;
                        // This relies on the shell's default browser handling the http URL. No
                        // process is kept, so Stop cannot close it.
                        startInfo = new ProcessStartInfo(this.ApplicationUrl);
                        startInfo.UseShellExecute = true;

                        Process process;
                        process = new Process
                        {
                            StartInfo = startInfo
                        };
                        process.Start();
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            String.Format("Unable to launch browser with address\n'{0}'.\n{1}.", this.ApplicationUrl, ex.Message),
                            "Application Error",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Exclamation);

                        this.Stop();
                    }
                    break;

                case AppTypes.InternalBrowser:
                    // Internal browsers are hosted elsewhere and nothing is launched here.
                    break;

                default:
                    System.Windows.Forms.MessageBox.Show(
                        String.Format("Unable to application '{0}' [unknown type].", this.Prototype.Caption),
                        "Application Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Exclamation);

                    this.Stop();
                    break;
            }
        }

        //  We direct closes to a default handler ... Some applications
        //  may decide to keep running when the main chrome shuts down,
        //  some may decide to close immediately.  They should either
        //  set their associated metadata to say that it should stay open
        //  or asked to be booted ... when the shutdown event comes in.
        //
        //  NOTE:  We really only know how to stop executables and external
        //         browsers.  Internal browsers can (are designed to)
        //         clean themselves up.
        public void Stop()
        {
            // With KeepApplicationOpen, the handle is dropped without asking the window to close,
            // so the process keeps running but Started becomes false.
            if(this.instanceProcess != null && this.Prototype.KeepApplicationOpen == false)
            {
                try
                {
                    // The handler is detached first so the process's own exit does not re-enter
                    // Stop.
                    this.instanceProcess.Exited -= OnInstanceEnding;
                }
                catch { }

                try
                {
                    // This only asks the main window to close. Close below releases the handle and
                    // does not end the process.
                    this.instanceProcess.CloseMainWindow();
                }
                catch { }

                try
                {
                    this.instanceProcess.Close();
                }
                finally
                {
                    this.instanceProcess = null;
                }
            }

            this.instanceProcess = null;

            //
            //  Now raise the closed event for the instance.
            //
            if (this.Closed != null)
            {
                // Closed is raised on every Stop call, including launch failures and types that
                // never started a process.
                this.Closed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Is the instance running?
        /// </summary>
        /// <remarks>
        /// We could add more handling later if we need it to auto boot
        /// the instance when it gets too old or something like that.
        /// </remarks>
        public bool Started
        {
            get
            {
                return (this.instanceProcess != null);
            }
        }

        //
        //  Event handlers
        //
        protected void OnInstanceEnding(object sender, EventArgs e)
        {
            // A natural exit goes through Stop, so subscribers to Closed also see it.
            this.Stop();
        }


        //  We need an event in case we create something that can't
        //  actually shut itself down properly (internal browser) or
        //  we created one and the automatic cleanup doesn't work.
        public event EventHandler Closed;

        //
        //  Method (i.e. not property) accessors
        //
        public string GetPreviewUrl(string lessonID)
        {
            string querystring;
            querystring = this.GetPreviewQuerystring(lessonID);

            // An empty query string gives a URL with no "?".
            if(String.IsNullOrEmpty(querystring) == true)
            {
                return String.Format(@"/{0}/{1}", this.ShellID, System.Uri.EscapeUriString(this.ShellFile));
            }
            else
            {
                return String.Format(@"/{0}/{1}?{2}", this.ShellID, System.Uri.EscapeUriString(this.ShellFile), querystring);
            }
        }

        public string GetPreviewQuerystring(string lessonID)
        {
            // With PreviewQuerystring "lesson=%LESSON_XML_FILENAME%" and lessonID "L1", the result
            // is "lesson=L1".
            return this.Prototype.PreviewQuerystring.Replace("%LESSON_XML_FILENAME%", lessonID).Replace("%MEDIA_PATH%", LessonInfo.GetMediaIDFromLessonID(lessonID));
        }
    }
}
