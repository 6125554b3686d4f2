/*
 * Reads, adds and deletes rows of the talmezoMilestones table, where each row is a saved snapshot
 * of a lesson's serialised data along with properties such as notes. Every method opens its own
 * connection from the shared ContentDatabase and disposes it before returning. The listing queries
 * use SELECT_SQL, which leaves out the lessonData and guideData columns, and build DBMilestone
 * objects through GetDBMilestone by column position. GetDataXML reads the lesson data separately.
 * All Add overloads lead to Add(Lesson, PersistedPropertiesCollection), which serialises the
 * lesson and writes one row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.OleDb;
using System.Xml.Serialization;
using System.Text;
using Talmezo.Persistence;

namespace Talmezo.DB
{
    public class DBMilestones
    {
        #region Properties
        public ContentDatabase Database { get; protected set; }

        /// <summary>
        /// GetDBMilestone reads these columns by index: 0 milestoneID, 1 lessonID, 2 savedBy, 3
        /// savedDate, 4 milestoneProperties. lessonData and guideData are not selected, so listing
        /// milestones does not load their contents.
        /// </summary>
        protected string SELECT_SQL = "SELECT milestoneID, lessonID, savedBy, savedDate, milestoneProperties FROM talmezoMilestones";
        #endregion

        #region Constructors
        internal protected DBMilestones(ContentDatabase db)
        {
            // A null database is rejected at construction, so the methods below use Database
            // without checking it.
            if (db == null) throw new Exception("[db] cannot be null");

            this.Database = db;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Every row is turned into an object, and each DBMilestone parses its properties XML in
        /// its constructor.
        /// </summary>
        public ReadOnlyCollection<DBMilestone> GetMilestones()
        {
            List<DBMilestone> list = new List<DBMilestone>();

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL, DbConnection))
                {
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            list.Add(GetDBMilestone(rdr));
                        }

                        return new ReadOnlyCollection<DBMilestone>(list);
                    }
                }
            }
        }

        public ReadOnlyCollection<DBMilestone> GetMilestones(string lessonID)
        {
            List<DBMilestone> list = new List<DBMilestone>();

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (lessonID = ?)", DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            list.Add(GetDBMilestone(rdr));
                        }

                        return new ReadOnlyCollection<DBMilestone>(list);
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty ID returns false without querying the database.
        /// </summary>
        public bool Exists(string milestoneID)
        {
            if (String.IsNullOrEmpty(milestoneID)) return false;

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (milestoneID = ?)", DbConnection))
                {
                    (cmd.Parameters.Add("@milestoneID", OleDbType.VarWChar, 50)).Value = milestoneID;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return rdr.HasRows;
                    }
                }
            }
        }

        public bool Exists(DBMilestone milestone)
        {
            if (milestone == null) return false;

            return this.Exists(milestone.MilestoneID);
        }

        /// <summary>
        /// Loads and parses every milestone of the lesson only to compare the count with zero.
        /// </summary>
        public bool HasMilestone(string lessonID)
        {
            return (this.GetMilestones(lessonID).Count > 0);
        }

        public DBMilestone GetMilestone(string milestoneID)
        {
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (milestoneID = ?)", DbConnection))
                {
                    (cmd.Parameters.Add("@milestoneID", OleDbType.VarWChar, 50)).Value = milestoneID;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        // Returns the first matching row only, and null when the ID is not found.
                        if (rdr.HasRows)
                        {
                            rdr.Read();
                            return GetDBMilestone(rdr);
                        }

                        return null;
                    }
                }
            }
        }

        public string GetDataXML(string milestoneID)
        {
            string sql = "SELECT lessonData FROM talmezoMilestones WHERE milestoneID = ?";

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@milestoneID", OleDbType.VarWChar, 50)).Value = milestoneID;

                    // ExecuteScalar gives null when no row matches, and the cast passes that null
                    // through. A database NULL in lessonData comes back as DBNull, and the cast to
                    // String throws on it.
                    return (String)cmd.ExecuteScalar();
                }
            }
        }

        public DBMilestone Add(Lesson lesson, PersistedPropertiesCollection milestoneProperties)
        {
            // The order of the insert columns decides the order of the parameters below. guideData
            // is always written as an empty string.
            string sql = "INSERT INTO talmezoMilestones (milestoneID, lessonID, savedBy, savedDate, milestoneProperties, lessonData, guideData) VALUES (?, ?, ?, ?, ?, ?, ?)";
            string milestoneID = Support.NewID();
            // now is taken once, so the stored savedDate and the returned object's SavedDate hold
            // the same value.
            DateTime now = DateTime.Now;
            // The lesson is serialised before any connection is opened, so a null lesson fails
            // here with nothing written.
            string lessonData = lesson.ToXmlString(false, true);

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@milestoneID", OleDbType.VarWChar, 50)).Value = milestoneID;
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lesson.LessonID;
                    (cmd.Parameters.Add("@savedBy", OleDbType.VarWChar, 32)).Value = this.Database.CurrentUser;
                    (cmd.Parameters.Add("@savedDate", OleDbType.Date)).Value = now;
                    (cmd.Parameters.Add("@milestoneProperties", OleDbType.LongVarWChar)).Value = milestoneProperties.ToXmlString(true);
                    (cmd.Parameters.Add("@lessonData", OleDbType.LongVarWChar)).Value = lessonData;
                    (cmd.Parameters.Add("@guideData", OleDbType.LongVarWChar)).Value = "";

                    cmd.ExecuteNonQuery();
                }
            }

            // The result is built from the local values rather than read back, and
            // milestoneProperties is serialised a second time for it. The DBMilestone constructor
            // then parses that XML again to fill Properties.
            return new DBMilestone(Database, milestoneID, lesson.LessonID, Database.CurrentUser, now, milestoneProperties.ToXmlString(true));
        }

        /// <summary>
        /// Add new milestone.
        /// </summary>
        public DBMilestone Add(Lesson lesson, string notes)
        {
            // Puts the notes text under the key "Notes" in a new collection named "properties".
            // For example, Add(lesson, "draft") stores a collection with Notes set to draft.
            PersistedPropertiesCollection properties = new PersistedPropertiesCollection("properties");
            properties.SetString("Notes", notes);

            return Add(lesson, properties);
        }

        public DBMilestone Add(string lessonID, PersistedPropertiesCollection milestoneProperties)
        {
            // Loads the lesson through Database.Lessons before delegating, so the serialised data
            // is taken from the lesson as loaded.
            return Add(Database.Lessons.GetLesson(lessonID), milestoneProperties);
        }

        public DBMilestone Add(string lessonID, string notes)
        {
            PersistedPropertiesCollection properties = new PersistedPropertiesCollection("properties");
            properties.SetString("Notes", notes);

            return Add(Database.Lessons.GetLesson(lessonID), properties);
        }


        /// <summary>
        /// Deleting an ID that does not exist is not an error.
        /// </summary>
        public void DeleteMilestone(string milestoneID)
        {
            string sql = "DELETE FROM talmezoMilestones WHERE (milestoneID = ?)";

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@milestoneID", OleDbType.VarWChar, 50)).Value = milestoneID;

                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void DeleteMilestone(DBMilestone milestone)
        {
            // A null milestone is ignored, and no query is run.
            if (milestone != null)
            {
                DeleteMilestone(milestone.MilestoneID);
            }
        }

        /// <summary>
        /// Removes every milestone saved for the lesson, whatever its ID or date.
        /// </summary>
        public void DeleteLessonMilestones(string lessonID)
        {
            string sql = "DELETE FROM talmezoMilestones WHERE (lessonID = ?)";

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;

                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds a DBMilestone from the current row by column position in SELECT_SQL order. A
        /// database NULL in any of these columns makes GetString or GetDateTime throw.
        /// </summary>
        protected DBMilestone GetDBMilestone(OleDbDataReader rdr)
        {
            return new DBMilestone(this.Database,
                                   rdr.GetString(0),
                                   rdr.GetString(1),
                                   rdr.GetString(2),
                                   rdr.GetDateTime(3),
                                   rdr.GetString(4));
        }
        #endregion
    }
}
