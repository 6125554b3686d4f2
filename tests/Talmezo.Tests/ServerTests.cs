/*
 * Runs a ConnectServer over HTTP against a database made from the schema and checks what each
 * endpoint returns: status codes, bodies, headers and the host callbacks it raises. The
 * constructor builds the fixture in a fixed order: the lesson and files first, then project
 * properties that set the media path and two apps through %MDB_PATH% tokens, then the host event
 * handlers. Only then is the database opened and the server started on a free port, so no request
 * reaches a server without them. Requests go through Http, or through Raw when the exact request
 * text matters; Subscribe holds long-poll requests, and Dispose stops the server before releasing
 * the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Talmezo.Connect;
using Talmezo.DB;
using Talmezo.Persistence;
using Xunit;

namespace Talmezo.Tests
{
    /// <summary>
    /// A ConnectServer, as the host starts it, on a free loopback port over a database made from the schema:
    /// one lesson (sb1 "Intro_009", sb2 "Intro_010"), a media folder and one app of each type.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private readonly TestDatabase test = new TestDatabase();
        private readonly ConnectServer server = new ConnectServer();
        /// <summary>
        /// The test's own handle on the file the server opens; tests use it to add locks or lessons
        /// behind the server's back.
        /// </summary>
        private readonly MDBContentDatabase db;
        private readonly Lesson lesson;
        private readonly string media;
        /// <summary>
        /// Host callbacks append a line here in the order the server raises them.
        /// </summary>
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Empty until a test sets it; the LessonXMLRequest handler hands it back, and while it is
        /// empty the lesson comes from the database, as the lesson XML test shows.
        /// </summary>
        private string hostLessonXml = "";

        public ServerTests()
        {
            db = test.Open();
            lesson = TestDatabase.NewLesson("Intro", "INTRO", "Intro_009", "Intro_010");
            db.Lessons.Add(lesson);

            media = Path.Combine(test.Folder, "media");
            Directory.CreateDirectory(Path.Combine(media, "sub"));
            File.WriteAllText(Path.Combine(media, "sub", "a.txt"), "hello");
            // 100 bytes valued 0 to 99, so byte ranges have known lengths and each byte reads back
            // as one character.
            File.WriteAllBytes(Path.Combine(media, "sub", "clip.mp3"), Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            // Checks that a .gz file is sent with gzip encoding and with the content type of the
            // inner .js name.
            File.WriteAllText(Path.Combine(media, "sub", "app.js.gz"), "zipped");
            // Lies beside the media folder, not inside it, as the target of the path-climbing
            // request.
            File.WriteAllText(Path.Combine(test.Folder, "secret.txt"), "secret");
            Directory.CreateDirectory(Path.Combine(test.Folder, "app", "sub"));
            File.WriteAllText(Path.Combine(test.Folder, "app", "sub", "index.html"), "app page");
            // The script writes its arguments to args.txt beside itself, so the launch test can
            // read what the server passed; this needs sh and chmod.
            File.WriteAllText(Path.Combine(test.Folder, "app", "run.sh"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(test.Folder, "app", "run.sh")).WaitForExit();
            Directory.CreateDirectory(Path.Combine(test.Folder, "shell", "sub"));
            File.WriteAllText(Path.Combine(test.Folder, "shell", "sub", "preview.html"), "shell page");

            var props = new PersistedPropertiesCollection("properties");
            var mediaProps = new PersistedPropertiesCollection("media");
            // %MDB_PATH% is expected to stand for the folder of the content file, so media
            // resolves to test.Folder/media.
            mediaProps.SetString("MediaPath", "%MDB_PATH%/media");
            props.SetPPC("media", mediaProps);
            var exportProps = new PersistedPropertiesCollection("export");
            // Each instance's shell id serves the apps' preview files from this folder.
            exportProps.SetString("OtherSource", Path.Combine(test.Folder, "shell"));
            props.SetPPC("export", exportProps);
            var apps = new ChildElementCollection("children");
            // Two apps in this order, which fixes their Index: the browser page and the script.
            apps.Add(App("Browser app", 3, "app1", "%MDB_PATH%/app/sub/index.html"));
            apps.Add(App("Program", 2, "app2", "%MDB_PATH%/app/run.sh"));
            var connect = new PersistedPropertiesCollection("connect");
            connect.SetValue("Apps", apps);
            var general = new PersistedPropertiesCollection("general");
            general.SetPPC("Connect", connect);
            props.SetPPC("General", general);
            db.Course.SaveProjectProperties(props);

            // Lambdas for delegates with ref parameters must declare their parameter types, as C#
            // requires.
            server.LessonXMLRequest += (string id, ref string xml) => { events.Add("LessonXMLRequest " + id); xml = hostLessonXml; };
            // Storyboard XML is answered from the in-memory lesson, not from the database.
            server.StoryboardXMLRequest += (string sbid, ref string xml) => xml = lesson.Storyboards[sbid].ToXmlString();
            server.UpdateLessonXML += xml => events.Add("UpdateLessonXML " + Lesson.FromXml(xml).Title);
            server.UpdateStoryboardXML += xml => events.Add("UpdateStoryboardXML " + Storyboard.FromXml(xml).SBID);
            server.SelectStoryboard += sbid => events.Add("SelectStoryboard " + sbid);
            // Hands back a path built from the sbid and scale, so the canvas test can see which
            // scale the server passed.
            server.CanvasImageRequest += (string id, string sbid, int scale, ref string path) => path = $"/images/{sbid}@{scale}.png";

            // The database is opened before the server starts; the free port comes from a port 0
            // probe, as in the diagnostics test.
            server.OpenDatabaseMDB(test.ContentFile, "tester", "machine");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.StartServer(port);
        }

        /// <summary>
        /// Builds one Connect app entry; every app shares the same preview file, found under the
        /// export OtherSource folder.
        /// </summary>
        private static ChildElement App(string caption, int type, string id, string filename)
        {
            var app = new ChildElement("app");
            app.SetString("Caption", caption);
            app.SetInt("ApplicationType", type);
            app.SetString("ApplicationID", id);
            app.SetString("ApplicationFilename", filename);
            app.SetString("PreviewFilename", "sub/preview.html");
            return app;
        }

        public void Dispose()
        {
            // The server is stopped before the database files are released.
            server.StopServer();
            test.Dispose();
        }

        private class Reply
        {
            public int Status;
            public string Description, Body;
            public WebHeaderCollection Headers;
            /// <summary>
            /// Parsed afresh on each read; throws if the body is not JSON.
            /// </summary>
            public JObject Json { get { return JObject.Parse(Body); } }
        }

        /// <summary>
        /// Sends one request and returns the status, reason phrase, body and headers. It uses GET
        /// by default, POST when a body is given, or any other method by name; rangeFrom adds a
        /// Range header. An error status still returns a Reply because the WebException's response
        /// is used, while a failure with no response, such as a refused connection, propagates.
        /// </summary>
        private Reply Http(string path, string post = null, string method = null, long rangeFrom = -1, long rangeTo = -1, string referer = null)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{server.Port}{path}");
            request.Method = method ?? (post == null ? "GET" : "POST");
            request.Referer = referer;
            if (rangeFrom >= 0) request.AddRange(rangeFrom, rangeTo);
            if (post != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(post);
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }

            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new Reply { Status = (int)response.StatusCode, Description = response.StatusDescription, Body = reader.ReadToEnd(), Headers = response.Headers };
        }

        private string L { get { return lesson.LessonID; } }

        [Fact]
        public void ServerStartsReportsItselfAndStops()
        {
            Assert.Equal("1.0.0", server.DLLVersion);
            Assert.EndsWith("ConnectAPI.dll", server.DLLFilename);
            Assert.True(server.DatabaseOpen);
            Assert.True(server.IsSupported);
            Assert.Equal("course", server.DatabaseTitle);
            // The session id in the core info must match the server's own.
            Assert.Equal(server.SessionID, (string)Http("/getcoreinfo").Json["contentdb"]["sessionid"]);

            Assert.Equal("ack", Http("/ack").Body);
            Assert.True(Guid.TryParse(Http("/newguid").Body, out Guid _));
            // The date comes back as a JSON string, so it starts with a quote and then the current
            // year.
            Assert.StartsWith("\"" + DateTime.Now.Year, Http("/getdate").Body);
            Assert.Contains("filename=\"" + test.ContentFile + "\"", Http("/getdbinfo").Body);
            Assert.Contains("dbType=\"mdb\"", Http("/getdbinfo", referer: $"http://localhost:{server.Port}/").Body);
            Assert.Equal("tester", (string)Http("/getusers").Json["users"][0]["username"]);
            Assert.Equal(404, Http("/nothing/here").Status);

            server.StopServer();
            // Once stopped, the port refuses connections, so the exception carries no response and
            // Http lets it through.
            Assert.Throws<WebException>(() => Http("/ack"));
        }

        [Fact]
        public void DatabaseCallsAnswer422WithoutAValidDatabase()
        {
            // A missing file leaves no open database; database calls then answer 422 with "Failure
            // to connect" in the reason phrase, while /ack still works.
            server.OpenDatabaseMDB(Path.Combine(test.Folder, "missing.mdb"), "", "");
            Assert.False(server.DatabaseOpen);
            Reply reply = Http($"/getlesson?lessonid={L}");
            Assert.Equal(422, reply.Status);
            Assert.Contains("Failure to connect", reply.Description);

            // Reopening the real file restores service; after CloseDatabase, database calls are
            // back to 422.
            server.OpenDatabaseMDB(test.ContentFile, "", "");
            Assert.Equal(200, Http($"/getlesson?lessonid={L}").Status);
            server.CloseDatabase();
            Assert.False(server.DatabaseOpen);
            Assert.Equal(422, Http("/getcoursedescription").Status);
            Assert.Equal("ack", Http("/ack").Body);
        }

        [Fact]
        public void SqlDatabaseOpensThroughTheConnector()
        {
            test.CreateConnector();
            // Opens catalog cat1 through the connector that CreateConnector wrote, as the user
            // listed there as administrator.
            server.OpenDatabaseSQL(test.Folder, "connector", "user", "password", "cat1", "ann", "machine");
            Assert.True(server.DatabaseOpen);
            Assert.Equal("Catalog One", server.DatabaseTitle);

            // The rights of every connector user come back as lower-case words.
            var users = Http("/getusers").Json["users"].ToDictionary(u => (string)u["username"], u => (string)u["rights"]);
            Assert.Equal("superuser", users["boss"]);
            Assert.Equal("administrator", users["ann"]);
            Assert.Equal("readwrite", users["rob"]);
            Assert.Equal("readonly", users["rita"]);
            Assert.Contains("contentCatalog=\"cat1\"", Http("/getdbinfo").Body);
            // Database info names the catalog but leaves out the connector password.
            Assert.DoesNotContain("connectorPassword", Http("/getdbinfo").Body);

            // UpdateDatabase swaps in the MDB database, whose only user is the one the constructor
            // opened with.
            server.data.UpdateDatabase(db);
            Assert.Equal("tester", (string)Http("/getusers").Json["users"].Single()["username"]);
        }

        [Fact]
        public void ReloadReadsTheCourseAgain()
        {
            // A lesson added behind the server's back stays unseen until ReloadDatabase reads the
            // course again.
            db.Lessons.Add(TestDatabase.NewLesson("Later", "LATER"));
            Assert.DoesNotContain("LATER", Http($"/getlessoninfo?lessonid={L}").Body);
            server.ReloadDatabase();
            Assert.Contains("title=\"Later\"", Http("/getcoursedescription").Body);

            string otherFile = Path.Combine(test.Folder, "other.mdb");
            TestDatabase.CreateFromSchema(Support.GetMDBConnectionString(otherFile), otherFile, "content.sql");
            var other = new MDBContentDatabase(otherFile, "tester", "machine");
            Lesson otherLesson = TestDatabase.NewLesson("Other", "OTHER");
            other.Lessons.Add(otherLesson);
            // A database swapped in through UpdateDatabase serves its own lessons straight away.
            server.data.UpdateDatabase(other);
            Assert.Contains("title=\"Other\"", Http($"/getlesson?lessonid={otherLesson.LessonID}").Body);
        }

        [Fact]
        public void ActiveLessonIsSeenByTheApi()
        {
            Assert.Equal("", server.ActiveLessonID);
            // SetActiveLesson sets both ids; the API reports them through getactivelessoninfo and
            // serves that lesson's XML from getactivelesson.
            server.SetActiveLesson(L, "sb2");
            Assert.Equal(L, server.ActiveLessonID);
            Assert.Equal("sb2", server.ActiveSBID);

            JObject info = Http("/getactivelessoninfo").Json;
            Assert.Equal(L, (string)info["lessonid"]);
            Assert.Equal("sb2", (string)info["sbid"]);
            Assert.Contains($"lessonid=\"{L}\"", Http("/getactivelesson").Body);

            // SetActiveStoryboard and the ActiveSBID setter change only the storyboard.
            server.SetActiveStoryboard("sb1");
            Assert.Equal("sb1", (string)Http("/getactivelessoninfo").Json["sbid"]);
            server.ActiveSBID = "sb2";
            Assert.Equal("sb2", server.ActiveSBID);
        }

        /// <summary> Requests the path on a task and returns once the server holds it as a subscriber. </summary>
        internal static Task<string> Subscribe(ConnectServer server, string path)
        {
            // Reads the private subscribers dictionary of SubscriberDictionary by reflection,
            // since its count is the only sign that the server holds the request. Polls up to 200
            // times at 50 ms and requires exactly one more entry, so no other subscriber may
            // arrive at the same time.
            var held = (System.Collections.IDictionary)typeof(SubscriberDictionary)
                .GetField("subscribers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(server.subscribers);
            int before = held.Count;
            Task<string> task = Task.Run(() => new WebClient().DownloadString($"http://localhost:{server.Port}{path}"));
            for (int i = 0; i < 200 && held.Count == before; i++) System.Threading.Thread.Sleep(50);
            Assert.Equal(before + 1, held.Count);
            return task;
        }

        private Task<string> Subscribe(string path)
        {
            return Subscribe(server, path);
        }

        [Fact]
        public void SubscribersReceiveOneNotification()
        {
            // Subscribing without a client id is refused with 400.
            Assert.Equal(400, Http("/subscribe").Status);

            var checks = new List<Tuple<Action, string>>
            {
                Tuple.Create<Action, string>(() => server.SetActiveLesson(L, "sb1"), "{\"type\":\"setactivelesson\",\"lessonid\":\"" + L + "\",\"sbid\":\"sb1\"}"),
                Tuple.Create<Action, string>(() => server.SetActiveStoryboard("sb2"), "{\"type\":\"setactivestoryboard\",\"sbid\":\"sb2\"}"),
                Tuple.Create<Action, string>(() => server.LessonUpdated(L), "{\"type\":\"lessonupdated\",\"lessonid\":\"" + L + "\"}"),
                Tuple.Create<Action, string>(() => server.StoryboardUpdated(L, "sb1"), "{\"type\":\"storyboardupdated\",\"lessonid\":\"" + L + "\",\"sbid\":\"sb1\"}"),
                Tuple.Create<Action, string>(() => server.ConfigurationUpdated(), "{\"type\":\"configurationupdated\",\"database\":\"course\"}"),
            };
            foreach (var check in checks)
            {
                // Each notification completes its subscriber, so a new one is held for each check.
                Task<string> subscriber = Subscribe("/subscribe?client=1");
                Assert.Equal("ack", Http("/ack").Body); // a held subscriber blocks no one
                check.Item1();
                // Both sides go through JObject, so spacing does not matter; key order still does.
                Assert.Equal(JObject.Parse(check.Item2).ToString(), JObject.Parse(subscriber.Result).ToString());
            }

            // An app instance subscribes at its own path; stopping the server answers it with
            // "shutdown" instead of a notification.
            server.LaunchApplication(server.Applications[0], L, "", 0);
            string instance = server.data.RunningApplications.Keys.Single();
            Task<string> appSubscriber = Subscribe($"/{instance}/subscribe");
            server.StopServer();
            Assert.Equal("shutdown", appSubscriber.Result);
        }

        [Fact]
        public void ApplicationsLaunchAndServeTheirFiles()
        {
            // Applications are keyed, so they are sorted by Index to check the order they were
            // saved in.
            Assert.Equal(new[] { "Browser app", "Program" }, server.Applications.Values.OrderBy(a => a.Index).Select(a => a.Caption));
            Assert.Equal("sub/preview.html", server.Applications[0].PreviewFilename);

            // A browser app launch adds one running instance with both an instance id and a shell
            // id.
            server.LaunchApplication(server.Applications[0], L, "sb1", 0);
            AppInstance instance = server.data.RunningApplications.Values.Single();
            JObject info = Http($"/getapplicationinfo?instanceid={instance.InstanceID}").Json;
            Assert.Equal("app1", (string)info["applicationid"]);
            // The shell url joins the server port, the shell id and the preview file.
            Assert.Equal($"http://localhost:{server.Port}/{instance.ShellID}/sub/preview.html", (string)info["shellurl"]);

            // The instance id and the application id both serve the folder of the app's file; the
            // shell id serves the OtherSource folder, the lesson XML under the lesson id, and the
            // lesson media under media-<lesson id>.
            Assert.Equal("app page", Http($"/{instance.InstanceID}/index.html").Body);
            Assert.Equal("app page", Http("/app1/index.html").Body);
            Assert.Equal("shell page", Http($"/{instance.ShellID}/sub/preview.html").Body);
            Assert.Contains($"lessonid=\"{L}\"", Http($"/{instance.ShellID}/{L}").Body);
            Assert.Equal("hello", Http($"/{instance.ShellID}/media-{L}/sub/a.txt").Body);

            // After closing, the instance is gone (404); closing without an id is a 400.
            Assert.Equal(200, Http($"/closeapplication?instanceid={instance.InstanceID}").Status);
            Assert.Equal(404, Http($"/getapplicationinfo?instanceid={instance.InstanceID}").Status);
            Assert.Equal(400, Http("/closeapplication").Status);

            // The program gets the port, its instance id and the number passed to
            // LaunchApplication, as the script's args.txt shows. The file is polled for up to five
            // seconds, then read after a further 200 ms, since it can exist before the script has
            // finished writing it.
            server.LaunchApplication(server.Applications[1], L, "", 42);
            string program = server.data.RunningApplications.Keys.Single();
            string args = Path.Combine(test.Folder, "app", "args.txt");
            for (int i = 0; i < 50 && !File.Exists(args); i++) System.Threading.Thread.Sleep(100);
            System.Threading.Thread.Sleep(200);
            Assert.Equal($"{server.Port} {program} 42", File.ReadAllText(args).Trim());
        }

        [Fact]
        public void CourseDataIsServed()
        {
            Assert.Contains($"lessonid=\"{L}\"", Http("/getcoursedescription").Body);
            Assert.Contains("%MDB_PATH%/media", Http("/getprojectproperties").Body);
            Assert.Contains("identifier=\"INTRO\"", Http($"/getlessondescription?lessonid={L}").Body);
            // An unknown lesson id is a 404; an empty or missing id is a 400.
            Assert.Equal(404, Http("/getlessondescription?lessonid=unknown").Status);
            Assert.Equal(400, Http("/getlessondescription?lessonid=").Status);
            Assert.Equal(400, Http("/getlessondescription").Status);
        }

        [Fact]
        public void LessonXmlComesFromTheDatabaseUnlessTheHostAnswers()
        {
            // With hostLessonXml empty, the host callback is still raised, and the XML comes from
            // the database.
            Reply reply = Http($"/getlesson?lessonid={L}&optimize=false&format=false");
            Assert.Contains("identifier=\"Intro_010\"", reply.Body);
            Assert.Equal("application/xml", reply.Headers["Content-Type"]);
            Assert.Contains($"LessonXMLRequest {L}", events);
            // A bare lesson id as the path also returns the lesson XML.
            Assert.Equal(L, Lesson.FromXml(Http($"/{L}").Body).LessonID);
            Assert.Equal(404, Http("/getlesson?lessonid=unknown").Status);

            // Once the host hands back XML, the server serves it in place of the database copy.
            hostLessonXml = lesson.Clone(L, "", true).ToXmlString();
            hostLessonXml = hostLessonXml.Replace("title=\"Intro\"", "title=\"From the host\"");
            Assert.Contains("title=\"From the host\"", Http($"/getlesson?lessonid={L}").Body);

            JObject info = Http($"/getlessoninfo?lessonid={L}").Json;
            // Lesson info resolves %MDB_PATH% in the media path and lists tokens taken from the
            // lesson; no write lock is held yet.
            Assert.Equal(Path.Combine(test.Folder, "media"), (string)info["mediapath"]);
            Assert.False((bool)info["haswritelock"]);
            Assert.Equal("Intro", (string)info["tokens"]["%LESSON_TITLE%"]);
            Assert.Equal("1", (string)info["tokens"]["%LESSON_TYPE%"]);
        }

        [Fact]
        public void StoryboardXmlComesFromTheHost()
        {
            // An unknown lesson is a 404; a lesson without an sbid is a 400.
            Assert.Contains("identifier=\"Intro_009\"", Http($"/getstoryboard?lessonid={L}&sbid=sb1").Body);
            Assert.Equal(404, Http("/getstoryboard?lessonid=unknown&sbid=sb1").Status);
            Assert.Equal(400, Http($"/getstoryboard?lessonid={L}").Status);
        }

        [Fact]
        public void EditsReachTheHostOnlyForTheLockedActiveLesson()
        {
            string xml = lesson.Clone(L, "", true).ToXmlString().Replace("title=\"Intro\"", "title=\"Edited\"");
            string sbXml = lesson.Storyboards["sb1"].ToXmlString();

            // The checks run in order: a lesson that is not active is a 400, an active one without
            // a write lock is a 409, and only after the session lock is added do both updates pass
            // and reach the host.
            Assert.Equal(400, Http("/updatelesson", xml).Status); // not the active lesson
            server.SetActiveLesson(L, "sb1");
            Assert.Equal(409, Http("/updatelesson", xml).Status); // no write lock
            Assert.Equal(409, Http($"/updatestoryboard?lessonid={L}", sbXml).Status);

            db.Locks.AddSessionLock(L, LessonLockTypes.EditLesson);
            Assert.Equal(200, Http("/updatelesson", xml).Status);
            Assert.Equal(200, Http($"/updatestoryboard?lessonid={L}", sbXml).Status);
            // Once the lock is held, a body that is not XML is rejected with 400.
            Assert.Equal(400, Http("/updatelesson", "not xml").Status);
            Assert.True((bool)Http($"/getlessoninfo?lessonid={L}").Json["haswritelock"]);

            Assert.Equal(200, Http("/selectsbid?sbid=sb2").Status);
            Assert.Equal("sb2", server.ActiveSBID);
            // Only updates that passed reach the host, in the order sent; the LessonXMLRequest
            // entries from reads are left out.
            Assert.Equal(new[] { "UpdateLessonXML Edited", "UpdateStoryboardXML sb1", "SelectStoryboard sb2" }, events.Where(e => !e.StartsWith("LessonXMLRequest")));
        }

        [Fact]
        public void NewStoryboardIdentifierIsUnused()
        {
            // sb1 is Intro_009 and Intro_010 is taken by sb2, so Intro_011; without an sbid the
            // lesson prefix INTRO starts at INTRO_001, which this lesson does not use.
            Assert.Equal("Intro_011", Http($"/newsbidentifier?lessonid={L}&sbid=sb1").Body);
            Assert.Equal("INTRO_001", Http($"/newsbidentifier?lessonid={L}").Body);
            Assert.Equal(404, Http("/newsbidentifier?lessonid=unknown").Status);
        }

        [Fact]
        public void CanvasImageComesFromTheHost()
        {
            Assert.Equal("/images/sb1@2.png", Http($"/getcanvasimage?lessonid={L}&sbid=sb1&scale=2").Body);
            // Scale 0 reaches the host as 1.
            Assert.Equal("/images/sb1@1.png", Http($"/getcanvasimage?lessonid={L}&sbid=sb1&scale=0").Body);
        }

        [Fact]
        public void TalkConfigurationsKeepTheirRevision()
        {
            // A save returns the stored configuration, revision included.
            JObject saved = Http("/updatetalkconfiguration", "{\"configurationid\":\"c1\",\"color\":\"red\"}").Json;
            Assert.Equal("red", (string)saved["color"]);
            Assert.Equal(new[] { "c1" }, Http("/gettalkconfigurationlist").Json["configurationIdList"].Select(t => (string)t));
            Assert.Equal("red", (string)Http("/getconfiguration?configurationid=c1").Json["color"]);

            // A stale revision is a 409 unless overwrite=true; a save with the current revision,
            // read back first, passes. updateconfiguration, getconfiguration and
            // getconfigurationlist answer like their talk-named forms.
            Assert.Equal(409, Http("/updatetalkconfiguration", "{\"configurationid\":\"c1\",\"revision\":\"stale\",\"color\":\"blue\"}").Status);
            Assert.Equal(200, Http("/updatetalkconfiguration?overwrite=true", "{\"configurationid\":\"c1\",\"revision\":\"stale\",\"color\":\"blue\"}").Status);
            Assert.Equal(200, Http("/updateconfiguration", "{\"configurationid\":\"c1\",\"revision\":\"" + (string)Http("/gettalkconfiguration?configurationid=c1").Json["revision"] + "\",\"color\":\"green\"}").Status);
            Assert.Equal("green", (string)Http("/gettalkconfiguration?configurationid=c1").Json["color"]);
            // A GET to the update path is a 405; a body without configurationid is a 400.
            Assert.Equal(405, Http("/updatetalkconfiguration").Status);
            Assert.Equal(400, Http("/updatetalkconfiguration", "{\"color\":\"red\"}").Status);

            Assert.Equal(200, Http("/deletetalkconfiguration?configurationid=c1").Status);
            Assert.Empty(Http("/getconfigurationlist").Json["configurationIdList"]);
        }

        [Fact]
        public void TalkPostsAreFilteredAndGuarded()
        {
            // Three posts: two for app1 on different storyboards of the lesson, and one for app2
            // with no lesson.
            string postid = (string)Http("/addpost", "{\"applicationid\":\"app1\",\"lessonid\":\"" + L + "\",\"sbid\":\"sb1\",\"text\":\"first\"}").Json["postid"];
            Http("/addpost", "{\"applicationid\":\"app1\",\"lessonid\":\"" + L + "\",\"sbid\":\"sb2\",\"text\":\"second\"}");
            Http("/addpost", "{\"applicationid\":\"app2\",\"text\":\"other app\"}");

            Assert.Equal(2, Http("/getposts?applicationid=app1").Json["posts"].Count());
            Assert.Equal(2, Http($"/getposts?applicationid=app1&lessonid={L}").Json["posts"].Count());
            Assert.Equal("first", (string)Http($"/getposts?applicationid=app1&lessonid={L}&sbid=sb1").Json["posts"].Single()["text"]);
            // Filtering by sbid needs a lesson id as well, or the request is a 400.
            Assert.Equal(400, Http("/getposts?applicationid=app1&sbid=sb1").Status);

            JObject post = Http($"/getpost?postid={postid}").Json;
            Assert.Equal("first", (string)post["text"]);
            Assert.Equal(404, Http("/getpost?postid=unknown").Status);

            post["text"] = "changed";
            Assert.Equal("changed", (string)Http("/updatepost", post.ToString()).Json["text"]);
            // The update changed the stored revision, so sending the same object again is a 409.
            Assert.Equal(409, Http("/updatepost", post.ToString()).Status); // its revision is stale now
            Assert.Equal(404, Http("/updatepost", "{\"postid\":\"unknown\"}").Status);
            // Saving an unknown post id straight through the database throws an exception saying
            // it was not found.
            Assert.Contains("was not found", Assert.Throws<Exception>(() => db.Talk.SavePost("unknown", "app1", L, "sb1", "text")).Message);

            Assert.Equal(200, Http($"/deletepost?postid={postid}").Status);
            Assert.Equal(404, Http($"/getpost?postid={postid}").Status);
        }

        [Fact]
        public void TalkCommentsBelongToAPost()
        {
            string postid = (string)Http("/addpost", "{\"text\":\"post\"}").Json["postid"];
            JObject comment = Http("/addcomment", "{\"postid\":\"" + postid + "\",\"text\":\"comment\"}").Json;
            string commentid = (string)comment["commentid"];

            Assert.Equal("comment", (string)Http($"/getcomments?postid={postid}").Json["comments"].Single()["text"]);
            Assert.Equal(postid, (string)Http($"/getcomment?commentid={commentid}").Json["postid"]);
            Assert.Equal(404, Http("/getcomment?commentid=unknown").Status);
            Assert.Equal(404, Http("/getcomments?postid=unknown").Status);
            // A comment needs an existing post; an empty body is a 400 with the reason phrase
            // checked below.
            Assert.Equal(404, Http("/addcomment", "{\"postid\":\"unknown\",\"text\":\"x\"}").Status);
            Assert.Equal(400, Http("/addcomment", "").Status);
            Assert.Equal("POST data cannot be empty.", Http("/addcomment", "").Description);

            comment["text"] = "edited";
            Assert.Equal("edited", (string)Http("/updatecomment", comment.ToString()).Json["text"]);
            // As with posts, reusing the pre-update revision is a 409.
            Assert.Equal(409, Http("/updatecomment", comment.ToString()).Status);

            Assert.Equal(200, Http($"/deletecomment?commentid={commentid}").Status);
            Assert.Empty(Http($"/getcomments?postid={postid}").Json["comments"]);
        }

        [Fact]
        public void LessonMediaIsServedFromTheMediaPath()
        {
            string root = $"/media-{L}/sub/";
            Reply file = Http(root + "a.txt");
            Assert.Equal("hello", file.Body);
            Assert.Equal("text/plain", file.Headers["Content-Type"]);
            // HEAD gives the length of "hello", 5, without a body.
            Assert.Equal("5", Http(root + "a.txt", method: "HEAD").Headers["Content-Length"]);

            // Worked range: bytes 10 to 19 of the 100 are ten bytes, sent as 206 with
            // Content-Range "bytes 10-19/100"; a range starting at 500 lies past the end, so the
            // answer is 416.
            Reply part = Http(root + "clip.mp3", rangeFrom: 10, rangeTo: 19);
            Assert.Equal(206, part.Status);
            Assert.Equal("bytes 10-19/100", part.Headers["Content-Range"]);
            Assert.Equal(10, part.Body.Length);
            Assert.Equal(416, Http(root + "clip.mp3", rangeFrom: 500, rangeTo: 600).Status);
            // The suffix form bytes=-10 is written by hand; the last ten bytes are 90 to 99.
            Assert.Contains("Content-Range: bytes 90-99/100", Raw($"GET {root}clip.mp3 HTTP/1.1\r\nHost: localhost\r\nRange: bytes=-10\r\n"));
            Assert.Equal(200, Http(root + "clip.mp3").Status);

            Reply zipped = Http(root + "app.js.gz");
            // The .gz suffix gives gzip Content-Encoding and the content type of the name without
            // it.
            Assert.Equal("gzip", zipped.Headers["Content-Encoding"]);
            Assert.Equal("application/javascript", zipped.Headers["Content-Type"]);

            Assert.Equal(404, Http(root + "missing.txt").Status);

            // a path that climbs out of the media folder, sent as it is
            string response = Raw($"GET /media-{L}/%2e%2e/secret.txt HTTP/1.1\r\nHost: localhost\r\n");
            Assert.StartsWith("HTTP/1.1 404", response);
            // Only the body is checked: the file text must not appear after the blank line that
            // ends the headers.
            Assert.DoesNotContain("secret", response.Substring(response.IndexOf("\r\n\r\n")));
        }

        /// <summary> Sends a request as it is written (its last header line ends it) and returns the whole response. </summary>
        private string Raw(string request)
        {
            // Appends Connection: close and the blank line that ends the headers, so the server
            // closes the connection after answering and ReadToEnd returns.
            using (var client = new TcpClient("localhost", server.Port))
            using (var stream = client.GetStream())
            {
                byte[] data = Encoding.ASCII.GetBytes(request + "Connection: close\r\n\r\n");
                stream.Write(data, 0, data.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
