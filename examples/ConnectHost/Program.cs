/*
 * Runs a console host around ConnectServer. The arguments choose an .mdb file or an SQL content
 * catalog, which both the server and a local ContentDatabase open, and the port to serve on. The
 * handlers print each request and update the server raises; they answer storyboard XML from the
 * lesson last opened with edit, and canvas images with a blank bitmap. Standard input then drives
 * the server one command per line until quit or end of input, and either way the server is
 * stopped.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Talmezo.Connect;
using Talmezo.DB;
using Talmezo.Persistence;

namespace ConnectHost
{
    /// <summary>
    /// Does the host's part for ConnectAPI: opens a database, starts the server, prints the host events it receives,
    /// answers the server's requests and reads commands from standard input.
    /// </summary>
    public static class Program
    {
        static ConnectServer server = new ConnectServer();
        /// <summary>
        /// Opened on the same source as the server; used only for the lesson lookup and the session
        /// lock of the edit command.
        /// </summary>
        static ContentDatabase database;
        /// <summary>
        /// Set by edit and read by the StoryboardXMLRequest handler; it is null until then, so
        /// storyboard requests before any edit leave xml as given.
        /// </summary>
        static Lesson openLesson;

        public static int Main(string[] args)
        {
            int port;
            // Either two arguments (database file, port) or seven starting with --sql; a port that
            // is not a number falls through to the usage text and exit code 2.
            if (args.Length == 2 && int.TryParse(args[1], out port))
            {
                server.OpenDatabaseMDB(args[0], "", "");
                database = new MDBContentDatabase(args[0]);
            }
            else if (args.Length == 7 && args[0] == "--sql" && int.TryParse(args[6], out port))
            {
                server.OpenDatabaseSQL(args[1], args[2], args[3], args[4], args[5], "", "");
                database = new SQLContentDatabase(new SQLConnectorDatabase(args[1], args[2], args[3], args[4]), args[5]);
            }
            else
            {
                Console.Error.WriteLine("usage: ConnectHost <database file> <port>");
                Console.Error.WriteLine("       ConnectHost --sql <server folder> <connector catalog> <user> <password> <content catalog> <port>");
                return 2;
            }

            server.LessonXMLRequest += (string lessonID, ref string xml) => Console.WriteLine("LessonXMLRequest " + lessonID);
            server.StoryboardXMLRequest += (string sbid, ref string xml) =>
            {
                Console.WriteLine("StoryboardXMLRequest " + sbid);
                Storyboard sb = (openLesson == null) ? null : openLesson.Storyboards[sbid];
                if (sb != null) xml = sb.ToXmlString();
            };
            server.UpdateLessonXML += xml => Console.WriteLine("UpdateLessonXML " + xml);
            server.UpdateStoryboardXML += xml => Console.WriteLine("UpdateStoryboardXML " + xml);
            server.SelectStoryboard += sbid => Console.WriteLine("SelectStoryboard " + sbid);
            server.CanvasImageRequest += (string lessonID, string sbid, int scale, ref string imagePath) =>
            {
                // the host's renderer is not rebuilt: the canvas image is a blank PNG
                imagePath = Path.Combine(Path.GetTempPath(), sbid + ".png");
                // With scale 2 the image is 640 by 480 pixels; it is saved as <sbid>.png in the
                // temp folder, and its path goes back to the server through the ref argument.
                using (var image = new Bitmap(320 * scale, 240 * scale))
                    image.Save(imagePath, System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("CanvasImageRequest " + lessonID + " " + sbid + " " + scale + " " + imagePath);
            };

            server.StartServer(port);
            Console.WriteLine("ConnectAPI {0} serving '{1}' on http://localhost:{2}/ (database open: {3})",
                server.DLLVersion, server.DatabaseTitle, server.Port, server.DatabaseOpen);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped, so extra spaces between words do no harm, and a blank
                // line gives no words and is skipped.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // A command missing an argument throws IndexOutOfRangeException, and launch with a
                // non-numeric index throws FormatException; the catch prints either and the next
                // line is read.
                try
                {
                    switch (words[0])
                    {
                        case "edit":
                            openLesson = database.Lessons.GetLesson(words[1]);
                            database.Locks.AddSessionLock(words[1], LessonLockTypes.EditLesson);
                            server.SetActiveLesson(words[1], words.Length > 2 ? words[2] : "");
                            break;
                        case "select": server.SetActiveStoryboard(words[1]); break;
                        case "updated": server.LessonUpdated(words[1]); break;
                        case "sbupdated": server.StoryboardUpdated(words[1], words[2]); break;
                        case "config": server.ConfigurationUpdated(); break;
                        case "apps":
                            foreach (ConnectApp app in server.Applications.Values)
                                Console.WriteLine("{0} {1} {2} {3}", app.Index, app.ApplicationType, app.ApplicationID, app.Caption);
                            break;
                        case "launch":
                            server.LaunchApplication(server.Applications[int.Parse(words[1])], words[2], "", 0);
                            break;
                        case "reload": server.ReloadDatabase(); break;
                        case "close": server.CloseDatabase(); break;
                        // Returns at once, so the StopServer after the loop runs only when input
                        // ends.
                        case "quit": server.StopServer(); return 0;
                        default: Console.WriteLine("unknown command '{0}'", words[0]); break;
                    }
                    // Printed after every command that did not throw, unknown ones included, with
                    // the server's active lesson and storyboard as they stand afterwards.
                    Console.WriteLine("ok " + words[0] + " (active lesson '" + server.ActiveLessonID + "', storyboard '" + server.ActiveSBID + "')");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }

            server.StopServer();
            return 0;
        }
    }
}
