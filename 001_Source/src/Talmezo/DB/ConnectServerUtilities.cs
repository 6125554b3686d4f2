/*
 * Builds OLE DB connection strings for file databases and server databases, then checks three
 * things: that a connection string opens, that the expected tables and columns exist, and that
 * rows can be inserted. Each check opens its own connection and hands back the failure as a
 * returned Exception, with null meaning it passed, so callers test the result instead of catching.
 * The insert checks write probe rows inside a transaction that is rolled back both after success
 * and after a failure, so the data is left as it was. ReleaseADOObjects is the shared cleanup for
 * the schema and insert checks. SystemInformation collects process and machine details once, in
 * its static constructor, and the event-args classes carry a stage description, success and cancel
 * flags and any exception.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Net; //Dns

using Talmezo.Persistence;

namespace Talmezo.DB
{
    /// <summary>
    /// Stateless helpers: every method works only from its arguments, the constants below and the
    /// current clock or environment.
    /// </summary>
    internal static class Support
    {

        // Database-related constants.
        internal const string MDB_CONNECTION_32 = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=##DATABASE_NAME##;Persist Security Info=False";
        /// <summary>
        /// GetMDBConnectionString picks this string over the 32-bit one when the process runs as
        /// 64-bit, and replaces ##DATABASE_NAME## with the quoted file path.
        /// </summary>
        internal const string MDB_CONNECTION_64 = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=##DATABASE_NAME##;Persist Security Info=False";
        /// <summary>
        /// GetSQLServerConnectionString fills the four ##...## placeholders, each value quoted by
        /// ConnectionStringValue so that a ';' or '=' in a password cannot split the string.
        /// </summary>
        internal const string SQL_CONNECTION = "Provider=SQLOLEDB;Password=##PASSWORD##;Persist Security Info=False;User ID=##USER_ID##;Initial Catalog=##CATALOG##;Data Source=##DATA_SOURCE##";

        /// <summary>
        /// Returns "" for a null or empty filename, so callers can treat an empty result as "no
        /// database chosen" without catching anything.
        /// </summary>
        internal static string GetMDBConnectionString(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            { return ""; }
            // The provider has to match the bitness of the process, because a provider can only be
            // loaded into a process of its own bitness.
            if (Environment.Is64BitProcess)
            { return MDB_CONNECTION_64.Replace("##DATABASE_NAME##", ConnectionStringValue(filename)); }
            else
            { return MDB_CONNECTION_32.Replace("##DATABASE_NAME##", ConnectionStringValue(filename)); }
        }

        /// <summary>
        /// Takes the title from the file name alone, for example "lessons.mdb" gives "lessons"; a
        /// null filename gives null.
        /// </summary>
        internal static string GetMDBTitle(string filename)
        {
            return Path.GetFileNameWithoutExtension(filename);
        }

        /// <summary>
        /// Builds a full server connection string; only the catalog is required, and an empty data
        /// source, user ID or password is inserted as an empty value.
        /// </summary>
        internal static string GetSQLServerConnectionString(string dataSource, string catalog, string userID, string password)
        {
            StringBuilder sb = new StringBuilder(SQL_CONNECTION);

            // An empty catalog yields "", the same "no connection" signal that
            // GetMDBConnectionString uses, even though the builder has already been created.
            if (string.IsNullOrEmpty(catalog))
            { return ""; }

            sb.Replace("##DATA_SOURCE##", ConnectionStringValue(dataSource));
            sb.Replace("##CATALOG##", ConnectionStringValue(catalog));
            sb.Replace("##USER_ID##", ConnectionStringValue(userID));
            sb.Replace("##PASSWORD##", ConnectionStringValue(password));
            return sb.ToString();
        }

        /// <summary>
        /// Quotes a connection string value as the connection string rules ask, so that a separator or quote within it
        /// stays part of the value.
        /// </summary>
        private static string ConnectionStringValue(string value)
        {
            StringBuilder pair = new StringBuilder();
            System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(pair, "Value", value ?? "");
            // AppendKeyValuePair writes "Value=" followed by the formatted value, so cutting off
            // those 6 characters leaves only the quoted value, ready to put after a placeholder's
            // key.
            return pair.ToString().Substring("Value=".Length);
        }

        /// <summary>
        /// Returns null when the connection opens and closes without error, otherwise the
        /// exception; it only proves the connection works, not the schema or the rights.
        /// </summary>
        internal static Exception CanOpenConnection(string connectionString)
        {
            // This outer try also catches a failure in the OleDbConnection constructor, such as a
            // malformed connection string, which the inner try does not cover.
            try
            {
                using (OleDbConnection cnn = new OleDbConnection(connectionString))
                {
                    try
                    {
                        cnn.Open();
                        cnn.Close();
                    }
                    catch (Exception ex)
                    {
                        return ex;
                    }
                }
            }
            catch (Exception ex)
            {
                return ex;
            }
            return null;
        }

        /// <summary>
        /// Confirms that each content table exists with the listed columns, by preparing a SELECT
        /// of exactly those columns; the first table or column that is missing ends the check with
        /// its exception.
        /// </summary>
        internal static Exception ValidateContentDatabaseSchema(string connectionString)
        {
            OleDbConnection cnn = null;
            OleDbCommand cmd = null;
            OleDbDataReader rdr = null;

            try
            {
                cnn = new OleDbConnection(connectionString);
                cnn.Open();

                cmd = new OleDbCommand("SELECT nextNumber, ignored FROM talmezoAutonumbers", cnn);
                // SchemaOnly asks only for column metadata, so an unknown table or column raises
                // an error while no rows are read. Closing each reader before the next command
                // keeps at most one reader open on the connection.
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT lessonID, lessonTitle, lessonIdentifier, parentID, indentLevel, sortPosition, lessonType, lessonProperties, lessonData FROM talmezoLessons", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT milestoneID, lessonID, savedBy, savedDate, milestoneProperties, lessonData FROM talmezoMilestones", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT propertyData FROM talmezoProjectProperties", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT lessonID, username, machineName, machineIP, sessionID, lockDate, lockType FROM talmezoUserlocks", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();
            }
            catch (Exception ex)
            {
                return ex;
            }
            finally
            {
                // Runs on both success and failure and releases the last command and reader along
                // with the connection; the returned exception has already been captured at this
                // point.
                ReleaseADOObjects(cnn, cmd, rdr);
            }
            return null;
        }

        /// <summary>
        /// Probes insert rights by adding one row to each content table inside a transaction and
        /// then rolling it back; null means every insert succeeded, and no rows remain.
        /// </summary>
        internal static Exception ValidateContentDatabaseRights(string connectionString)
        {
            OleDbConnection cnn = null;
            OleDbCommand cmd = null;
            OleDbTransaction trn = null;

            try
            {
                cnn = new OleDbConnection(connectionString);
                cnn.Open();

                // Every command below is bound to this transaction, which is what allows the
                // single Rollback to undo all of the probe rows together.
                trn = cnn.BeginTransaction();

                // OLE DB uses positional '?' markers, so parameters must be added in the same
                // order as the column list; the "@..." names are only labels.
                cmd = new OleDbCommand("INSERT INTO talmezoAutonumbers (ignored) VALUES (?)", cnn, trn);
                cmd.Parameters.Add("@ignored", OleDbType.Integer).Value = -1;
                cmd.ExecuteNonQuery();

                cmd = new OleDbCommand("INSERT INTO talmezoLessons (lessonID, lessonTitle, lessonIdentifier, parentID, indentLevel, sortPosition, lessonType, lessonProperties, lessonData, guideData) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", cnn, trn);
                // NewID gives a 36-character GUID, which fits the 50-character parameter size and
                // avoids clashing with an existing key.
                cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@lessonTitle", OleDbType.VarWChar, 255).Value = "WriteTest";
                cmd.Parameters.Add("@lessonIdentifier", OleDbType.VarWChar, 255).Value = "WriteTest";
                cmd.Parameters.Add("@parentID", OleDbType.VarWChar, 50).Value = "WriteTest";
                cmd.Parameters.Add("@indentLevel", OleDbType.Integer).Value = -1;
                cmd.Parameters.Add("@sortPosition", OleDbType.Integer).Value = -1;
                cmd.Parameters.Add("@lessonType", OleDbType.Integer).Value = -1;
                cmd.Parameters.Add("@lessonProperties", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@lessonData", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@guideData", OleDbType.LongVarWChar).Value = "";
                cmd.ExecuteNonQuery();

                cmd = new OleDbCommand("INSERT INTO talmezoMilestones (milestoneID, lessonID, savedBy, savedDate, milestoneProperties, lessonData, guideData) VALUES (?, ?, ?, ?, ?, ?, ?)", cnn, trn);
                cmd.Parameters.Add("@milestoneID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@savedBy", OleDbType.VarWChar, 32).Value = "WriteTest";
                cmd.Parameters.Add("@savedDate", OleDbType.Date).Value = DateTime.Now;
                cmd.Parameters.Add("@milestoneProperties", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@lessonData", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@guideData", OleDbType.LongVarWChar).Value = "";
                cmd.ExecuteNonQuery();

                cmd = new OleDbCommand("INSERT INTO talmezoProjectProperties (propertyData) VALUES (?)", cnn, trn);
                cmd.Parameters.Add("@propertyData", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.ExecuteNonQuery();

                cmd = new OleDbCommand("INSERT INTO talmezoUserLocks (lessonID, username, machineName, machineIP, sessionID, lockType, lockDate) VALUES (?, ?, ?, ?, ?, ?, ?)", cnn, trn);
                cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = "WriteTest";
                cmd.Parameters.Add("@username", OleDbType.VarWChar, 32).Value = "WriteTest";
                cmd.Parameters.Add("@machineName", OleDbType.VarWChar, 32).Value = "WriteTest";
                cmd.Parameters.Add("@machineIP", OleDbType.VarWChar, 16).Value = "WriteTest";
                cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50).Value = "WriteTest";
                // The lock type is passed as an Integer parameter, so the value of this enum
                // member is what gets written.
                cmd.Parameters.Add("@lockType", OleDbType.Integer).Value = LessonLockTypes.ConnectionTest;
                cmd.Parameters.Add("@lockDate", OleDbType.Date).Value = DateTime.Now;
                cmd.ExecuteNonQuery();

                // Rolling back on success is deliberate: the check only needs the inserts to be
                // accepted, not kept.
                trn.Rollback();
            }
            catch (Exception ex)
            {
                // Rollback errors are swallowed so that the caller receives the insert's original
                // exception rather than a failure from the cleanup.
                try
                {
                    if (trn != null)
                    { trn.Rollback(); }
                }
                catch
                { }

                return ex;
            }
            finally
            {
                // The transaction is disposed before ReleaseADOObjects closes the connection it
                // belongs to.
                if (trn != null)
                { trn.Dispose(); }

                ReleaseADOObjects(cnn, cmd);
            }
            return null;
        }

        /// <summary>
        /// Same prepare-only check as ValidateContentDatabaseSchema, applied to the three talk
        /// tables in the current layout, where talkPosts has an applicationID column.
        /// </summary>
        internal static Exception ValidateTalkSchema(string connectionString)
        {
            OleDbConnection cnn = null;
            OleDbCommand cmd = null;
            OleDbDataReader rdr = null;

            try
            {
                cnn = new OleDbConnection(connectionString);
                cnn.Open();

                cmd = new OleDbCommand("SELECT configurationID, configurationData, lastModified, revision FROM talkConfiguration", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT postID, applicationID, lessonID, sbid, postData, status, lastModified, revision FROM talkPosts", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT commentID, postID, commentData, lastModified, revision FROM talkComments", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();
            }
            catch (Exception ex)
            {
                return ex;
            }
            finally
            {
                ReleaseADOObjects(cnn, cmd, rdr);
            }
            return null;
        }

        /// <summary>
        /// Checks the older talk layout, which differs from ValidateTalkSchema only because
        /// talkPosts has no applicationID column.
        /// </summary>
        internal static Exception ValidateOldTalkSchema(string connectionString)
        {
            OleDbConnection cnn = null;
            OleDbCommand cmd = null;
            OleDbDataReader rdr = null;

            try
            {
                cnn = new OleDbConnection(connectionString);
                cnn.Open();

                cmd = new OleDbCommand("SELECT configurationID, configurationData, lastModified, revision FROM talkConfiguration", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                // No applicationID in this column list; the same database can pass this check and
                // fail ValidateTalkSchema, or the other way round, which is how the two layouts
                // are told apart.
                cmd = new OleDbCommand("SELECT postID, lessonID, sbid, postData, status, lastModified, revision FROM talkPosts", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT commentID, postID, commentData, lastModified, revision FROM talkComments", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();
            }
            catch (Exception ex)
            {
                return ex;
            }
            finally
            {
                ReleaseADOObjects(cnn, cmd, rdr);
            }
            return null;
        }

        /// <summary>
        /// Insert-and-roll-back rights probe for the three talk tables in the current layout, with
        /// the same transaction, rollback and cleanup handling as ValidateContentDatabaseRights.
        /// </summary>
        internal static Exception ValidateTalkRights(string connectionString)
        {
            OleDbConnection cnn = null;
            OleDbCommand cmd = null;
            OleDbTransaction trn = null;

            try
            {
                cnn = new OleDbConnection(connectionString);
                cnn.Open();

                trn = cnn.BeginTransaction();

                cmd = new OleDbCommand("INSERT INTO talkConfiguration (configurationID, configurationData, lastModified, revision) VALUES (?, ?, ?, ?)", cnn, trn);
                cmd.Parameters.Add("@configurationID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@configurationData", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = DateTime.Now;
                cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = NewID();
                cmd.ExecuteNonQuery();

                cmd = new OleDbCommand("INSERT INTO talkPosts (postID, applicationID, sbid, lessonID, postData, status, lastModified, revision) VALUES (?, ?, ?, ?, ?, ?, ?, ?)", cnn, trn);
                cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@applicationID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@sbid", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@postData", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@status", OleDbType.Integer).Value = -1;
                cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = DateTime.Now;
                cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = NewID();
                cmd.ExecuteNonQuery();

                cmd = new OleDbCommand("INSERT INTO talkComments (commentID, postID, commentData, lastModified, revision) VALUES (?, ?, ?, ?, ?)", cnn, trn);
                cmd.Parameters.Add("@commentID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@commentData", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = DateTime.Now;
                cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = NewID();
                cmd.ExecuteNonQuery();

                trn.Rollback();
            }
            catch (Exception ex)
            {
                try
                {
                    if (trn != null)
                    { trn.Rollback(); }
                }
                catch
                { }

                return ex;
            }
            finally
            {
                if (trn != null)
                { trn.Dispose(); }

                ReleaseADOObjects(cnn, cmd);
            }
            return null;
        }

        /// <summary>
        /// Rights probe for the older talk layout, identical to ValidateTalkRights apart from the
        /// talkPosts insert.
        /// </summary>
        internal static Exception ValidateOldTalkRights(string connectionString)
        {
            OleDbConnection cnn = null;
            OleDbCommand cmd = null;
            OleDbTransaction trn = null;

            try
            {
                cnn = new OleDbConnection(connectionString);
                cnn.Open();

                trn = cnn.BeginTransaction();

                cmd = new OleDbCommand("INSERT INTO talkConfiguration (configurationID, configurationData, lastModified, revision) VALUES (?, ?, ?, ?)", cnn, trn);
                cmd.Parameters.Add("@configurationID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@configurationData", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = DateTime.Now;
                cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = NewID();
                cmd.ExecuteNonQuery();

                // Leaves out applicationID, matching the older talkPosts columns that
                // ValidateOldTalkSchema checks.
                cmd = new OleDbCommand("INSERT INTO talkPosts (postID, sbid, lessonID, postData, status, lastModified, revision) VALUES (?, ?, ?, ?, ?, ?, ?)", cnn, trn);
                cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@sbid", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@postData", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@status", OleDbType.Integer).Value = -1;
                cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = DateTime.Now;
                cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = NewID();
                cmd.ExecuteNonQuery();

                cmd = new OleDbCommand("INSERT INTO talkComments (commentID, postID, commentData, lastModified, revision) VALUES (?, ?, ?, ?, ?)", cnn, trn);
                cmd.Parameters.Add("@commentID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = NewID();
                cmd.Parameters.Add("@commentData", OleDbType.LongVarWChar).Value = "WriteTest";
                cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = DateTime.Now;
                cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = NewID();
                cmd.ExecuteNonQuery();

                trn.Rollback();
            }
            catch (Exception ex)
            {
                try
                {
                    if (trn != null)
                    { trn.Rollback(); }
                }
                catch
                { }

                return ex;
            }
            finally
            {
                if (trn != null)
                { trn.Dispose(); }

                ReleaseADOObjects(cnn, cmd);
            }
            return null;
        }

        /// <summary>
        /// Prepare-only schema check for the four connector tables: connection history, the
        /// database list, users and user rights.
        /// </summary>
        internal static Exception ValidateConnectorDatabaseSchema(string connectionString)
        {
            OleDbConnection cnn = null;
            OleDbCommand cmd = null;
            OleDbDataReader rdr = null;

            try
            {
                cnn = new OleDbConnection(connectionString);
                cnn.Open();

                cmd = new OleDbCommand("SELECT username, machineName, machineIP, osVersion, appVersion, lastConnect, lastCatalog FROM talmezoConnectionHistory", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT dbID, dbCatalogName, username, password, dbTitle, dbDescription FROM talmezoDBList", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT userID, username, superUser FROM talmezoDBUsers", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();

                cmd = new OleDbCommand("SELECT userID, dbID, rights FROM talmezoDBUserRights", cnn);
                rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                rdr.Close();
            }
            catch (Exception ex)
            {
                return ex;
            }
            finally
            {
                ReleaseADOObjects(cnn, cmd, rdr);
            }
            return null;
        }

        /// <summary>
        /// Convenience overloads that pass null for the objects they do not take; ReleaseADOObjects
        /// skips any null argument.
        /// </summary>
        internal static void ReleaseADOObjects(OleDbConnection cnn)
        {
            ReleaseADOObjects(cnn, null, null);
        }

        internal static void ReleaseADOObjects(OleDbConnection cnn, OleDbCommand cmd)
        {
            ReleaseADOObjects(cnn, cmd, null);
        }

        internal static void ReleaseADOObjects(OleDbCommand cmd)
        {
            ReleaseADOObjects(null, cmd, null);
        }

        /// <summary>
        /// Releases in dependency order: the reader first, then the command, then the connection,
        /// because a reader depends on its command and connection. Passing all nulls does nothing.
        /// </summary>
        internal static void ReleaseADOObjects(OleDbConnection cnn, OleDbCommand cmd, OleDbDataReader rdr)
        {
            if (rdr != null)
            {
                // Checking IsClosed lets the callers pass a reader they have already closed.
                if (!rdr.IsClosed)
                { rdr.Close(); }
            }

            if (cmd != null)
            { cmd.Dispose(); }

            if (cnn != null)
            {
                // Close errors are swallowed so that Dispose still runs and cleanup never throws
                // from inside a caller's finally block.
                if (cnn.State != ConnectionState.Closed)
                {
                    try
                    { cnn.Close(); }
                    catch
                    { }
                }
                cnn.Dispose();
            }
        }

        /// <summary>
        /// "D" format gives 32 hex digits in hyphenated groups, 36 characters in all, for example
        /// xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
        /// </summary>
        internal static string NewID()
        {
            return Guid.NewGuid().ToString("D");
        }

        /// <summary>
        /// Adds "s" for every value except exactly 1, so 0 gives " seconds" and 1 gives " second".
        /// </summary>
        internal static string AddSIfNeeded(string caption, int value)
        {
            return ((value == 1) ? caption : caption + "s");
        }

        /// <summary>
        /// Measures the raw tick difference from DateTime.Now, so since should be a local time; a
        /// since in the future gives a negative span, which becomes "less than 1 second".
        /// </summary>
        internal static string GetAgeString(DateTime since)
        {
            try
            {
                DateTime now = DateTime.Now;
                return GetAgeString(new TimeSpan(now.Ticks - since.Ticks));
            }
            catch
            {
                return "[unknown]";
            }
        }
        /// <summary>
        /// Picks one granularity by total length and shows only the leading units. For example, 90
        /// s gives "1 minute, 30 seconds"; 7 min 40 s gives "7 minutes" (seconds are dropped from 5
        /// minutes upward); 2 h 5 min gives "2 hours, 5 minutes"; 3 days gives "3 days, 0 hours, 0
        /// minutes".
        /// </summary>
        internal static string GetAgeString(TimeSpan ts)
        {
            try
            {
                // A negative span also lands here, because its TotalSeconds is below 1.
                if (ts.TotalSeconds < 1)
                { return "less than 1 second"; }
                else if (ts.TotalSeconds < 60)
                { return ts.Seconds.ToString() + AddSIfNeeded(" second", ts.Seconds); }
                else if (ts.TotalMinutes < 5)
                { return ts.Minutes.ToString() + AddSIfNeeded(" minute", ts.Minutes) + ", " + ts.Seconds.ToString() + AddSIfNeeded(" second", ts.Seconds); }
                else if (ts.TotalHours < 1)
                { return ts.Minutes.ToString() + AddSIfNeeded(" minute", ts.Minutes); }
                else if (ts.TotalDays < 1)
                { return ts.Hours.ToString() + AddSIfNeeded(" hour", ts.Hours) + ", " + ts.Minutes.ToString() + AddSIfNeeded(" minute", ts.Minutes); }
                else
                { return ts.Days.ToString() + AddSIfNeeded(" day", ts.Days) + ", " + ts.Hours.ToString() + AddSIfNeeded(" hour", ts.Hours) + ", " + ts.Minutes.ToString() + AddSIfNeeded(" minute", ts.Minutes); }
            }
            catch
            {
                return "[unknown]";
            }
        }

    }

    /// <summary>
    /// Per-process facts gathered once, when the type is first used; the mutable fields can be
    /// overwritten later by other code.
    /// </summary>
    internal static class SystemInformation
    {
        public static int BELTETRARevision = 0;
        public static string AppVersion = "";
        /// <summary>
        /// A new GUID each time the process starts, so it tells apart sessions of the same user on
        /// the same machine.
        /// </summary>
        public static string SessionID = Guid.NewGuid().ToString("D");

        public static readonly string CurrentUser = Environment.UserName;
        public static readonly string MachineName = Environment.MachineName;
        /// <summary>
        /// A readonly field with an initial value of ""; the static constructor may still assign
        /// it, and it does, with the address lookup below.
        /// </summary>
        public static readonly string IPAddress = "";
        public static readonly string OSVersion = Environment.OSVersion.VersionString;
        public static readonly string OSName = "";

        /// <summary>
        /// Static constructor: fills the version fields, OSName and IPAddress, and swallows every
        /// lookup failure so that type initialization cannot throw from here.
        /// </summary>
        static SystemInformation()
        {
            BELTETRARevision = 0;
            AppVersion = "";
            {
                System.Version version = null;
                try
                {
                    version = Assembly.GetEntryAssembly().GetName().Version;
                    BELTETRARevision = version.Revision;
                    AppVersion = string.Format("{0}.{1} build {2:0000}", version.Major, version.Minor, version.Revision);
                }
                catch
                {
                    try
                    {
                        // Fallback: uses this library's own version; if that also fails, the
                        // version fields keep their defaults of 0 and "".
                        version = Assembly.GetExecutingAssembly().GetName().Version;
                        BELTETRARevision = version.Revision;
                        AppVersion = string.Format("{0}.{1} build {2:0000}", version.Major, version.Minor, version.Revision);
                    }
                    catch
                    { }
                }
            }

            // Adds the bitness of the operating system, not of the process, to the full OS name.
            if (Environment.Is64BitOperatingSystem)
            { OSName = new Microsoft.VisualBasic.Devices.ComputerInfo().OSFullName + " (64-bit)"; }
            else
            { OSName = new Microsoft.VisualBasic.Devices.ComputerInfo().OSFullName + " (32-bit)"; }

            {
                // Starts as "[unknown]" so that the catch below has a readable value if
                // GetHostName itself fails.
                string machineName = "[unknown]";
                try
                {
                    machineName = Dns.GetHostName();
                    System.Net.IPAddress[] addrs = Dns.GetHostEntry(machineName).AddressList;

                    // Takes the first IPv4 address; a host that has only IPv6 addresses reaches
                    // the fallback below.
                    for (int i = 0; i <= addrs.Length - 1; i++)
                    {
                        if (addrs[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            IPAddress = addrs[i].ToString();
                            break;
                        }
                    }

                    if (string.IsNullOrEmpty(IPAddress))
                    {
                        if (addrs.Length > 0)
                        { IPAddress = addrs[0].ToString(); }
                        else
                        { IPAddress = "0.0.0.0"; }
                    }
                }
                catch
                {
                    // Stores the host name, or "[unknown]", in place of an address, so IPAddress
                    // is never left empty after a lookup failure.
                    IPAddress = machineName;
                }
            }
        }
    }

    /// <summary>
    /// Sent when a validation stage starts; Description names the stage.
    /// </summary>
    public class ValidationStageBeginEventArgs : EventArgs
    {
        // Properties ----------
        public string Description { get; protected set; }
        // ---------- Properties

        // Construction ----------
        public ValidationStageBeginEventArgs(string description)
        {
            Description = description;
        }
        // ---------- Construction
    }

    // ========== ValidationCompleteEventArgs
    public class ValidationCompleteEventArgs : EventArgs
    {
        // Properties ----------
        public bool Success { get; protected set; }
        /// <summary>
        /// Success and Cancelled come straight from the constructor arguments, with no check
        /// between them.
        /// </summary>
        public bool Cancelled { get; protected set; }
        // ---------- Properties

        // Construction ----------
        public ValidationCompleteEventArgs(bool success, bool cancelled)
        {
            Success = success;
            Cancelled = cancelled;
        }
        // ---------- Construction
    }

    // ========== ValidationStageCompleteEventArgs
    public class ValidationStageCompleteEventArgs : EventArgs
    {
        // Properties ----------
        public string Description { get; protected set; }
        /// <summary>
        /// The constructors keep these consistent: Success is true exactly when there is no
        /// exception and no cancellation.
        /// </summary>
        public bool Success { get; protected set; }
        public bool Cancelled { get; protected set; }
        public Exception Exception { get; protected set; }
        // ---------- Properties

        // Construction ----------
        public ValidationStageCompleteEventArgs(string description)
        {
            Description = description;
            Success = true;
            Cancelled = false;
            Exception = null;
        }
        /// <summary>
        /// A null ex gives a successful stage, so a check's returned Exception can be passed in as
        /// it is.
        /// </summary>
        public ValidationStageCompleteEventArgs(string description, Exception ex)
        {
            Description = description;
            Success = (ex == null);
            Cancelled = false;
            Exception = ex;
        }
        public ValidationStageCompleteEventArgs(string description, bool cancelled)
        {
            Description = description;
            // A cancelled stage is never successful, and it never carries an exception.
            Success = !cancelled;
            Cancelled = cancelled;
            Exception = null;
        }
        // ---------- Construction
    }
}
