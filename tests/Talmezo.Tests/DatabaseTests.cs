/*
 * Checks the content database layer against a database built from the schema script. It covers
 * which MDB files validate, how a SQL catalog takes its title and user rights from the connector,
 * and how lessons, the course map, project properties, session locks, milestones, autonumbers,
 * storyboard identifiers and detokenized metadata are stored and read back. xUnit builds a new
 * instance of the class for each test, so each test opens its own TestDatabase and Dispose
 * releases it afterwards. The one test that changes the static SystemInformation.SessionID puts it
 * back in a finally block, so later tests see the usual value.
 */
using System;
using System.IO;
using System.Linq;
using Talmezo.Components;
using Talmezo.DB;
using Talmezo.Persistence;
using Xunit;

namespace Talmezo.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// One TestDatabase per test; its Folder also holds the extra files a test creates, such as
        /// the partial and talkless copies below.
        /// </summary>
        private readonly TestDatabase test = new TestDatabase();

        public void Dispose()
        {
            test.Dispose();
        }

        [Fact]
        public void MdbDatabaseValidatesOnlyWithTheWholeSchema()
        {
            // The database built from the full schema is expected to be valid, to support talk, to
            // carry the title "course" and to give Administrator rights.
            var db = test.Open();
            Assert.True(db.DatabaseValid);
            Assert.True(db.SupportsTalk);
            Assert.Equal("course", db.Title);
            Assert.Equal(DatabaseAccessRights.Administrator, db.AccessRights);

            string partial = Path.Combine(test.Folder, "partial.mdb");
            // Same schema with the lock table dropped: without talmezoUserLocks the file must not
            // validate, so that table is part of what validation requires.
            TestDatabase.CreateFromSchema(Support.GetMDBConnectionString(partial), partial, "content.sql", "DROP TABLE talmezoUserLocks;");
            Assert.False(new MDBContentDatabase(partial).DatabaseValid);

            string talkless = Path.Combine(test.Folder, "talkless.mdb");
            // Dropping talkComments instead still validates but turns SupportsTalk off, so the
            // talk tables are optional for validation.
            TestDatabase.CreateFromSchema(Support.GetMDBConnectionString(talkless), talkless, "content.sql", "DROP TABLE talkComments;");
            Assert.True(new MDBContentDatabase(talkless).DatabaseValid);
            Assert.False(new MDBContentDatabase(talkless).SupportsTalk);

            var missing = new MDBContentDatabase(Path.Combine(test.Folder, "missing.mdb"));
            // Starts as null, so the final assertion fails unless ValidationComplete was raised,
            // with Success false, by the time DatabaseValid has been read.
            bool? completed = null;
            missing.ValidationComplete += (sender, e) => completed = e.Success;
            Assert.False(missing.DatabaseValid);
            Assert.False(completed);
        }

        [Fact]
        public void SqlDatabaseTakesTitleAndRightsFromTheConnector()
        {
            SQLConnectorDatabase connector = test.CreateConnector();
            Assert.True(connector.DatabaseValid);

            // Opens catalog "cat1" through the connector for a user and machine; the title, DBId
            // and rights checked below are the ones CreateConnector put into the connector.
            var db = new SQLContentDatabase(connector, "cat1", "rob", "machine");
            Assert.True(db.DatabaseValid);
            Assert.Equal("Catalog One", db.Title);
            Assert.Equal(1, db.DBId);
            Assert.Equal(DatabaseAccessRights.ReadWrite, db.AccessRights);
            // The password holds a semicolon, so it has to appear quoted in the connection string,
            // or the ';' would end the value early.
            Assert.Contains("Password=\"c;p\";", db.ConnectionString);
            // Each user listed in the connector maps to one rights level, and a user it does not
            // list gets None rather than an error.
            Assert.Equal(DatabaseAccessRights.Superuser, new SQLContentDatabase(connector, "cat1", "boss", "").AccessRights);
            Assert.Equal(DatabaseAccessRights.ReadOnly, new SQLContentDatabase(connector, "cat1", "rita", "").AccessRights);
            Assert.Equal(DatabaseAccessRights.None, new SQLContentDatabase(connector, "cat1", "nobody", "").AccessRights);

            // GetUsers filters by the exact level: the superuser is not returned as an
            // Administrator.
            Assert.Equal(new[] { "boss" }, connector.GetSuperusers());
            Assert.Equal(new[] { "ann" }, connector.GetUsers(db, DatabaseAccessRights.Administrator));
            Assert.Equal(new[] { "rita" }, connector.GetUsers(db, DatabaseAccessRights.ReadOnly));

            // A catalog name the connector does not list makes the database invalid.
            Assert.False(new SQLContentDatabase(connector, "unlisted", "rob", "").DatabaseValid);
        }

        [Fact]
        public void LessonsAreAddedReadSavedAndRemoved()
        {
            var db = test.Open();
            Lesson lesson = TestDatabase.NewLesson("Intro", "INTRO", "Intro_001");
            // Keywords are kept as one ';'-separated string in the lesson properties.
            lesson.Properties.SetString("Meta_Keywords", "a;b");
            db.Lessons.Add(lesson);

            Assert.True(db.Lessons.Exists(lesson.LessonID));
            Assert.Equal(1, db.Lessons.GetLessonCount());
            Lesson read = db.Lessons.GetLesson(lesson.LessonID);
            Assert.Equal("Intro_001", read.Storyboards["sb1"].Identifier);
            Assert.Equal("a;b", read.Properties.GetString("Meta_Keywords", ""));

            read.Title = "Renamed";
            read.Storyboards["sb1"].Identifier = "Intro_100";
            // SaveData writes the storyboard change and SaveDescription the new title; each change
            // is then read back through the getter that serves it.
            db.Lessons.SaveData(read);
            db.Lessons.SaveDescription(read.ToLessonDescription());
            Assert.Equal("Intro_100", db.Lessons.GetLesson(lesson.LessonID).Storyboards["sb1"].Identifier);
            Assert.Equal("Renamed", db.Lessons.GetDescription(lesson.LessonID).Title);
            Assert.Equal(LessonTypes.Lesson, db.Lessons.GetDescriptions(false).Single().LessonType);

            db.Lessons.SavePosition(lesson.LessonID, "parent", 2, 5);
            string parentID = ""; int indent = 0, position = 0;
            // GetPosition returns its three values through ref parameters, so they need initial
            // values; boxing them into an object array compares all three in one assertion.
            db.Lessons.GetPosition(lesson.LessonID, ref parentID, ref indent, ref position);
            Assert.Equal(new object[] { "parent", 2, 5 }, new object[] { parentID, indent, position });

            db.Lessons.Remove(lesson.LessonID);
            Assert.False(db.Lessons.Exists(lesson.LessonID));
            // Assert.Throws matches the exact type, so GetLesson must throw a plain Exception for
            // an id that no longer exists.
            Assert.Throws<Exception>(() => db.Lessons.GetLesson(lesson.LessonID));
        }

        [Fact]
        public void CourseMapAndProjectPropertiesAreSavedAndReadBack()
        {
            var db = test.Open();
            foreach (string title in new[] { "A", "A1", "B" })
                db.Lessons.Add(title, title, title, LessonTypes.Lesson);

            var map = new CourseMap("course");
            // B is appended before A at the root, so read-back order is append order, not
            // alphabetical; A1 becomes A's child.
            map.AppendChild("", "B");
            map.AppendChild("", "A");
            map.AppendChild("A", "A1");
            db.Course.SaveCourseMap(map);

            CourseMap read = db.Course.GetCourseMap();
            Assert.Equal("B", read.FirstLessonID());
            // Linear order visits B, then A, then A's children, which is why the description ids
            // come out as B, A, A1.
            Assert.Equal("A", read.NextLinearOf("B"));
            Assert.Equal("A", read.ParentOf("A1"));
            Assert.Equal(new[] { "B", "A", "A1" }, db.Course.GetCourseDescription(false, false).LessonDescriptions.ToLessonIDArray(read));

            CourseDescription course = db.Course.GetCourseDescription(false, true);
            course.LessonDescriptions["A"].Properties.SetString("Meta_Keywords", "a;b");
            // Both flags are passed: the description of A already exists, and its changed property
            // has to be written along with it.
            db.Course.SaveCourseDescription(course, SaveCourseDescriptionFlags.UpdateExistingDescriptions | SaveCourseDescriptionFlags.SaveLessonProperties);
            Assert.Equal("a;b", db.Lessons.GetDescription("A").Properties.GetString("Meta_Keywords", ""));

            // A fresh database has no project properties; the second save must replace the first
            // rather than add a second set, as the read-back of "/other" shows.
            Assert.False(db.Course.HasProjectProperties());
            var props = new PersistedPropertiesCollection("properties");
            props.SetString("ProjectRoot", "/root");
            db.Course.SaveProjectProperties(props);
            props.SetString("ProjectRoot", "/other");
            db.Course.SaveProjectProperties(props);
            Assert.Equal("/other", db.Course.GetProjectProperties().GetString("ProjectRoot", ""));
            Assert.Equal("/other", db.Course.GetCourseDescription(true).ProjectProperties.GetString("ProjectRoot", ""));
        }

        [Fact]
        public void SessionLocksBelongToTheCurrentSession()
        {
            var db = test.Open();
            // The lock is recorded for the current SystemInformation.SessionID and for one lock
            // type; asking with another type finds nothing.
            db.Locks.AddSessionLock("L1", LessonLockTypes.EditLesson);
            Assert.True(db.Locks.HasSessionLock("L1", LessonLockTypes.EditLesson));
            Assert.False(db.Locks.HasSessionLock("L1", LessonLockTypes.ReadLesson));
            Assert.True(db.Locks.GetSessionLock("L1", LessonLockTypes.EditLesson).IsWriteLock);
            db.Locks.UpdateSessionLock("L1", LessonLockTypes.EditLesson);

            // SessionID is static and shared by every test, so it is switched to pose as another
            // session and restored in finally even when an assertion fails.
            string session = SystemInformation.SessionID;
            try
            {
                SystemInformation.SessionID = "another session";
                var other = test.Open();
                // The other session sees the lock through HasLock but does not own it, and its
                // RemoveSessionLock leaves the first session's lock in place, as checked after the
                // finally.
                Assert.False(other.Locks.HasSessionLock("L1"));
                Assert.True(other.Locks.HasLock("L1", LessonLockTypes.EditLesson));
                other.Locks.RemoveSessionLock("L1");
            }
            finally
            {
                SystemInformation.SessionID = session;
            }

            Assert.True(db.Locks.HasSessionLock("L1"));
            db.Locks.RemoveSessionLock("L1", LessonLockTypes.EditLesson);
            Assert.False(db.Locks.HasSessionLock("L1"));
        }

        [Fact]
        public void MilestonesKeepTheLessonData()
        {
            var db = test.Open();
            Lesson lesson = TestDatabase.NewLesson("Intro", "INTRO", "Intro_001");
            db.Lessons.Add(lesson);

            // Milestones are added once from a notes string and once from a properties collection;
            // the string form is expected to land under "Notes".
            DBMilestone first = db.Milestones.Add(lesson.LessonID, "first notes");
            var props = new PersistedPropertiesCollection("properties");
            props.SetString("Notes", "second notes");
            db.Milestones.Add(lesson.LessonID, props);

            var milestones = db.Milestones.GetMilestones(lesson.LessonID);
            Assert.Equal(2, milestones.Count);
            Assert.Equal("first notes", db.Milestones.GetMilestone(first.MilestoneID).Properties.GetString("Notes", ""));
            // The milestone keeps a copy of the lesson XML, parsed back here to its lesson id.
            Assert.Equal(lesson.LessonID, Lesson.FromXml(first.GetDataXML()).LessonID);

            db.Milestones.DeleteMilestone(first);
            Assert.False(db.Milestones.Exists(first.MilestoneID));
            // GetMilestones without an id lists every milestone in the database; one is left after
            // the delete.
            Assert.Single(db.Milestones.GetMilestones());
        }

        [Fact]
        public void AutonumbersIncrease()
        {
            var db = test.Open();
            // Consecutive calls are expected to differ by exactly one.
            int first = db.GetNextAutonumber();
            Assert.Equal(first + 1, db.GetNextAutonumber());
        }

        [Fact]
        public void IdentifierGeneratorCountsUpToAFreeIdentifier()
        {
            var db = test.Open();
            // Storyboards get sbids in order, sb1 to sb4, with the identifiers given: Intro_009,
            // Intro_010, Plain and INTRO_001.
            Lesson lesson = TestDatabase.NewLesson("Intro", "INTRO", "Intro_009", "Intro_010", "Plain", "INTRO_001");
            db.Lessons.Add(lesson);

            var generator = new IdentifierGenerator(lesson.LessonID, db);
            // Worked case: sb1 is Intro_009; counting up, Intro_010 is taken by sb2, so Intro_011
            // is the first free one. An empty sbid, sb3 (whose identifier "Plain" has no number)
            // and an unknown sbid all fall back to the lesson identifier INTRO, where INTRO_001 is
            // taken, giving INTRO_002.
            Assert.Equal("Intro_011", generator.GetNextIdentifier("sb1"));
            Assert.Equal("INTRO_002", generator.GetNextIdentifier(""));
            Assert.Equal("INTRO_002", generator.GetNextIdentifier("sb3"));
            Assert.Equal("INTRO_002", generator.GetNextIdentifier("unknown"));

            Lesson untitled = TestDatabase.NewLesson("Untitled", "");
            db.Lessons.Add(untitled);
            // With an empty lesson identifier the title serves as the prefix, and a null sbid is
            // accepted.
            Assert.Equal("Untitled_001", new IdentifierGenerator(untitled.LessonID, db).GetNextIdentifier(null));
        }

        [Fact]
        public void MetadataAndExportPathsAreDetokenized()
        {
            var db = test.Open();
            Lesson lesson = TestDatabase.NewLesson("Intro", "INTRO");
            // The keywords hold XML special characters to check escaping.
            lesson.Properties.SetString("Meta_Keywords", "Q&A;<intro>");
            db.Lessons.Add(lesson);
            Lesson plain = TestDatabase.NewLesson("Plain", "PLAIN");
            db.Lessons.Add(plain);

            // Each ';'-separated keyword becomes its own keyword element with &, < and > escaped;
            // a lesson without keywords gives an empty string, not an empty element.
            Assert.Equal("<keyword><string>Q&amp;A</string></keyword><keyword><string>&lt;intro&gt;</string></keyword>",
                new Detokenizer(lesson.LessonID, db).DetokenizeMetadata("%METADATA_KEYWORDS%"));
            Assert.Equal("", new Detokenizer(plain.LessonID, db).DetokenizeMetadata("%METADATA_KEYWORDS%"));

            var detokenizer = new Detokenizer(lesson.LessonID, db);
            detokenizer.AddExportTokens("/src/%package_root_path%", "/out/%SHELL_SOURCE_PATH%", "data", "media", "shell", "lesson.xml",
                "manifest.xml", "metadata.xml", "/extra", "extra", "lesson.zip");
            // The expected "/src/" is the first argument without its %package_root_path% token.
            Assert.Equal("/src/", detokenizer.Tokens.GetString("%SHELL_SOURCE_PATH%", ""));
        }
    }
}
