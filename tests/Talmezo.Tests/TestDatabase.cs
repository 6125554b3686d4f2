using System;
using System.Data.OleDb;
using System.IO;
using Talmezo.DB;
using Talmezo.Persistence;

namespace Talmezo.Tests
{
    /// <summary>
    /// A fresh content database (and, when asked, a connector catalog) in a temp folder, made from the shipped schema
    /// through ConnectAPI's own data access.
    /// </summary>
    internal sealed class TestDatabase : IDisposable
    {
        public TestDatabase()
        {
            // Each instance gets its own folder, so tests running in parallel share no files.
            Folder = Path.Combine(Path.GetTempPath(), "talmezo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            ContentFile = Path.Combine(Folder, "course.mdb");
            CreateFromSchema(Support.GetMDBConnectionString(ContentFile), ContentFile, "content.sql");
        }

        public string Folder { get; private set; }
        public string ContentFile { get; private set; }

        public MDBContentDatabase Open()
        {
            return new MDBContentDatabase(ContentFile, "tester", "testmachine");
        }

        /// <summary>
        /// A server folder holding a connector catalog and a content catalog "cat1" titled "Catalog One"; users: boss (superuser),
        /// ann (Administrator), rob (ReadWrite), rita (ReadOnly), nobody (no rights row).
        /// </summary>
        public SQLConnectorDatabase CreateConnector()
        {
            TestDatabase.CreateFromSchema(Support.GetSQLServerConnectionString(Folder, "cat1", "u", "p"), Path.Combine(Folder, "cat1.db"), "content.sql");
            TestDatabase.CreateFromSchema(Support.GetSQLServerConnectionString(Folder, "connector", "u", "p"), Path.Combine(Folder, "connector.db"), "connector.sql",
                "INSERT INTO talmezoDBList (dbCatalogName, username, password, dbTitle) VALUES ('cat1', 'cu', 'c;p', 'Catalog One');" +
                "INSERT INTO talmezoDBUsers (username, superUser) VALUES ('boss', 1), ('ann', 0), ('rob', 0), ('rita', 0), ('nobody', 0);" +
                "INSERT INTO talmezoDBUserRights (userID, dbID, rights) VALUES (2, 1, 1), (3, 1, 0), (4, 1, 2);");
            return new SQLConnectorDatabase(Folder, "connector", "user", "password");
        }

        /// <summary>
        /// Makes the SQLite file standing for a database and runs the schema file on it.
        /// </summary>
        public static void CreateFromSchema(string connectionString, string file, string schema, string extraSql = "")
        {
            // The file is created or truncated to empty, so the schema always runs on a new
            // database.
            File.WriteAllBytes(file, new byte[0]);
            using (var cnn = new OleDbConnection(connectionString))
            {
                cnn.Open();
                // The extra statements run in the same command, right after the schema text.
                using (var cmd = new OleDbCommand(File.ReadAllText(SchemaFile(schema)) + extraSql, cnn))
                    cmd.ExecuteNonQuery();
            }
        }

        private static string SchemaFile(string name)
        {
            // This walks up from the test binary's folder until a 001_Source/db folder holds the
            // file. It throws if no parent has it.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "001_Source", "db", name);
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException(name);
        }

        /// <summary>
        /// A lesson with a default map over storyboards of the given identifiers (sbids "sb1", "sb2", ...).
        /// </summary>
        public static Lesson NewLesson(string title, string identifier, params string[] storyboardIdentifiers)
        {
            // New GUIDs for every lesson keep lessons made in one database apart.
            var lesson = new Lesson(title, identifier, Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), true);
            for (int i = 0; i < storyboardIdentifiers.Length; i++)
            {
                // The sbid follows position (sb1, sb2, ...), while the identifier is taken as
                // given.
                var sb = new Storyboard("sb" + (i + 1), "Storyboard " + (i + 1), storyboardIdentifiers[i], "text");
                lesson.Storyboards.Add(sb);
                lesson.Maps.DefaultMap.Append(sb);
            }
            return lesson;
        }

        public void Dispose()
        {
            // Errors are swallowed so that a file still held open doesn't fail an otherwise
            // passing test.
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
