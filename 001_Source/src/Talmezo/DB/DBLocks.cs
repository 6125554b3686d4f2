/*
 * Reads and writes rows of the talmezoUserLocks table, where each row records that a user, machine
 * and session holds a lock of some type on a lesson. Every public method opens its own connection
 * through the shared ContentDatabase, runs one parameterised OleDb command and disposes everything
 * before returning. The only state kept between calls is Database and the base SELECT text. Query
 * methods add WHERE clauses to SELECT_SQL and turn reader rows into DBLock objects through
 * GetLockList and GetDBLock, which read columns by position. The session methods take the session,
 * user, machine and IP from the database object, and AddSessionLock calls RemoveSessionLock before
 * its insert and GetSessionLock after it.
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
    public class DBLocks
    {
        #region Properties
        public ContentDatabase Database { get; protected set; }

        /// <summary>
        /// The column order here is what GetDBLock reads by index: 0 lessonID, 1 username, 2
        /// machineName, 3 machineIP, 4 sessionID, 5 lockDate, 6 lockType. Reordering or inserting a
        /// column shifts every index there. The text has no WHERE clause, so the filtered queries
        /// append one that starts with a space.
        /// </summary>
        protected string SELECT_SQL = "SELECT lessonID, username, machineName, machineIP, sessionID, lockDate, lockType FROM talmezoUserLocks";
        #endregion

        #region Constructors
        /// <summary>
        /// Instances can be created only inside the assembly or by subclasses, and each stays bound
        /// to one ContentDatabase.
        /// </summary>
        internal protected DBLocks(ContentDatabase db)
        {
            // A null database is rejected here with a general Exception, so every method below can
            // use Database without checking it.
            if (db == null) throw new Exception("[db] cannot be null");

            this.Database = db;
        }
        #endregion

        #region Methods

        #region Public Methods
        #region GetLocks
        /// <summary>
        /// Gets a list of all locks
        /// </summary>
        public ReadOnlyCollection<DBLock> GetLocks()
        {
            // The connection wrapper, command and reader are disposed by nested using blocks, even
            // when reading throws. The list is fully built before the reader closes, so the
            // returned collection holds no open database resources.
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL, DbConnection))
                {
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetLockList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a list of locks for the given lesson.
        /// </summary>
        public ReadOnlyCollection<DBLock> GetLocks(string lessonID)
        {
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                // OleDb binds '?' placeholders by position, in the order the parameters are added.
                // The names passed to Add are only labels, so the Add calls must follow the order
                // of the placeholders in the SQL text.
                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (lessonID = ?)", DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetLockList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a list of locks for the given lesson and lock type.
        /// </summary>
        /// <param name="lessonID">ID of the lesson.</param>
        /// <param name="lockType">Type of lock to return.</param>
        public ReadOnlyCollection<DBLock> GetLocks(string lessonID, LessonLockTypes lockType)
        {
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                // Both filters must match. The lock type is compared as the enum's integer value,
                // which is the form AddSessionLock stores.
                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (lessonID = ?) AND (lockType = ?)", DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)lockType;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetLockList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a list of locks for lessons in a particular course.
        /// </summary>
        /// <param name="map">The course map containing lessons.</param>
        public ReadOnlyCollection<DBLock> GetLocks(CourseMap map)
        {
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                // The course filter is applied in memory rather than in SQL: every lock row is
                // read, and only rows whose lessonID (column 0) the map contains are turned into
                // DBLock objects. If the table is empty, the map is never consulted.
                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL, DbConnection))
                {
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        List<DBLock> list = new List<DBLock>();
                        while (rdr.Read())
                        {
                            if (map.Contains(rdr.GetString(0)))
                            {
                                list.Add(GetDBLock(rdr));
                            }
                        }

                        return new ReadOnlyCollection<DBLock>(list);
                    }
                }
            }
        }
        #endregion

        #region HasLock
        /// <summary>
        /// Returns true when at least one lock of this type exists on the lesson, whichever
        /// session, user or machine holds it. No row is turned into a DBLock.
        /// </summary>
        public bool HasLock(string lessonID, LessonLockTypes lockType)
        {
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (lessonID = ?) AND (lockType = ?)", DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)lockType;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        // HasRows only reports whether the result set is empty, so no row is read.
                        return rdr.HasRows;
                    }
                }
            }
        }
        #endregion

        #region LockExists
        /// <summary>
        /// Checks if the given DBLock is still in the database.
        /// </summary>
        /// <param name="dbLock">The lock to look for.</param>
        /// <param name="useLockDate">Indicates whether the search should also include the lock date.</param>
        /// <remarks>This function is most useful for checking if a lock has expired and been removed.</remarks>
        public bool LockExists(DBLock dbLock, bool useLockDate = false)
        {
            // Both statements match on all six identity columns, and the second also needs an
            // exact lockDate match. With useLockDate true, a lock whose date was refreshed by
            // UpdateLock or UpdateSessionLock after dbLock was read no longer matches, so the
            // result is false even though the row is still there.
            string sql;

            if (useLockDate)
            {
                sql = "SELECT * FROM talmezoUserLocks WHERE (lessonID = ?) AND (username = ?) AND (machineName = ?) AND (machineIP = ?) AND (sessionID = ?) AND (lockType = ?) AND (lockDate = ?)";
            }
            else
            {
                sql = "SELECT * FROM talmezoUserLocks WHERE (lessonID = ?) AND (username = ?) AND (machineName = ?) AND (machineIP = ?) AND (sessionID = ?) AND (lockType = ?) ";
            }

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = dbLock.LessonID;
                    (cmd.Parameters.Add("@username", OleDbType.VarWChar, 32)).Value = dbLock.Username;
                    (cmd.Parameters.Add("@machineName", OleDbType.VarWChar, 32)).Value = dbLock.MachineName;
                    (cmd.Parameters.Add("@machineIP", OleDbType.VarWChar, 16)).Value = dbLock.MachineIP;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = dbLock.SessionID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)dbLock.LockType;

                    // The date parameter is added last because its placeholder comes last in that
                    // statement, and positional binding needs the two to line up.
                    if (useLockDate)
                    {
                        (cmd.Parameters.Add("@lockDate", OleDbType.Date)).Value = dbLock.LockDate;
                    }

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return rdr.HasRows;
                    }
                }
            }
        }
        #endregion

        #region UpdateLock
        /// <summary>
        /// Writes the date held in dbLock.LockDate, not the current time, to every row that matches
        /// the six identity columns. To extend a lock with this method, set the new date on the
        /// object first. If no row matches, nothing changes and no error is raised.
        /// </summary>
        public void UpdateLock(DBLock dbLock)
        {
            string sql = "UPDATE talmezoUserLocks SET lockDate = ? WHERE (lessonID = ?) AND (username = ?) AND (machineName = ?) AND (machineIP = ?) AND (sessionID = ?) AND (lockType = ?)";

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                // lockDate is bound first because the SET placeholder comes before the WHERE
                // placeholders in the statement.
                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@lockDate", OleDbType.Date)).Value = dbLock.LockDate;
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = dbLock.LessonID;
                    (cmd.Parameters.Add("@username", OleDbType.VarWChar, 32)).Value = dbLock.Username;
                    (cmd.Parameters.Add("@machineName", OleDbType.VarWChar, 32)).Value = dbLock.MachineName;
                    (cmd.Parameters.Add("@machineIP", OleDbType.VarWChar, 16)).Value = dbLock.MachineIP;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = dbLock.SessionID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)dbLock.LockType;

                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #region RemoveLock
        /// <summary>
        /// Deletes by the six identity columns only and ignores lockDate, so the row is removed
        /// even if its date has changed since dbLock was read. Every row with the same identity is
        /// deleted, and no match is not an error.
        /// </summary>
        public void RemoveLock(DBLock dbLock)
        {
            string sql = "DELETE FROM talmezoUserLocks WHERE (lessonID = ?) AND (username = ?) AND (machineName = ?) AND (machineIP = ?) AND (sessionID = ?) AND (lockType = ?)";

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = dbLock.LessonID;
                    (cmd.Parameters.Add("@username", OleDbType.VarWChar, 32)).Value = dbLock.Username;
                    (cmd.Parameters.Add("@machineName", OleDbType.VarWChar, 32)).Value = dbLock.MachineName;
                    (cmd.Parameters.Add("@machineIP", OleDbType.VarWChar, 16)).Value = dbLock.MachineIP;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = dbLock.SessionID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)dbLock.LockType;

                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #region Session Locks
        /// <summary>
        /// Gets a read-only collection of locks for the current session.
        /// </summary>
        public ReadOnlyCollection<DBLock> GetSessionLocks()
        {
            // The session filter is read from Database.SessionID at call time, so the result
            // follows whichever session the database object reports at that moment.
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (sessionID = ?)", DbConnection))
                {
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetLockList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a read-only collection of locks on the given lesson for the current session.
        /// </summary>
        /// <param name="lessonID">ID of the lesson.</param>
        public ReadOnlyCollection<DBLock> GetSessionLocks(string lessonID)
        {
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (lessonID = ?) AND (sessionID = ?)", DbConnection))
                {
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetLockList(rdr);
                    }
                }
            }
        }

        #region HasSessionLock
        /// <summary>
        /// True if the current session holds a lock of any type on the lesson. Locks held by other
        /// sessions are not counted.
        /// </summary>
        public bool HasSessionLock(string lessonID)
        {
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (lessonID = ?) AND (sessionID = ?)",DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return rdr.HasRows;
                    }
                }
            }
        }
        /// <summary>
        /// Checks if the current session has a lock of the given type on the given lesson.
        /// </summary>
        /// <param name="lessonID">ID of the lesson.</param>
        /// <param name="lockType">Type of lock.</param>
        public bool HasSessionLock(string lessonID, LessonLockTypes lockType)
        {
            // Unlike HasLock, rows held by other sessions on the same lesson and type do not count
            // here.
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(SELECT_SQL + " WHERE (lessonID = ?) AND (lockType = ?) AND (sessionID = ?)", DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)lockType;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return rdr.HasRows;
                    }
                }
            }
        }
        #endregion

        #region AddSessionLock
        /// <summary>
        /// Adds a new lock to the given lesson for the current session and returns the results.
        /// </summary>
        /// <param name="lessonID">ID of the lesson.</param>
        /// <param name="lockType">Type of lock.</param>
        /// <param name="replaceExistingLock">Indicates whether an existing lock of the same type should be removed first.</param>
        public DBLock AddSessionLock(string lessonID, LessonLockTypes lockType, bool replaceExistingLock = true)
        {
            // The insert lists lockType before lockDate, which is not the order SELECT_SQL uses.
            // The parameters below follow this insert list, not the read order.
            string sql = "INSERT INTO talmezoUserLocks (lessonID, username, machineName, machineIP, sessionID, lockType, lockDate) VALUES (?, ?, ?, ?, ?, ?, ?)";

            // With replaceExistingLock true, this session's lock of the same type on the lesson is
            // deleted first, on a separate connection. With false, a second matching row can be
            // inserted, and the GetSessionLock lookup below then returns whichever matching row
            // the reader yields first.
            if (replaceExistingLock)
            {
                RemoveSessionLock(lessonID, lockType);
            }

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                // User, machine, IP and session all come from Database, so the new row always
                // belongs to the current session. The lock date is the local DateTime.Now at the
                // moment of insert.
                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@username", OleDbType.VarWChar, 32)).Value = this.Database.CurrentUser;
                    (cmd.Parameters.Add("@machineName", OleDbType.VarWChar, 32)).Value = this.Database.CurrentMachine;
                    (cmd.Parameters.Add("@machineIP", OleDbType.VarWChar, 16)).Value = this.Database.CurrentIPAddress;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)lockType;
                    (cmd.Parameters.Add("@lockDate", OleDbType.Date)).Value = DateTime.Now;

                    cmd.ExecuteNonQuery();
                }

                // The returned lock is read back from the table by lesson, type and session rather
                // than built from the inserted values, so it holds what the database stored. It is
                // null if no row is found. The lookup opens a second connection while this one is
                // still open.
                return GetSessionLock(lessonID, lockType);
            }
        }
        #endregion

        #region GetSessionLock
        /// <summary>
        /// Gets the DBLock for the current session for the given lesson and lock type.
        /// </summary>
        /// <param name="lessonID">ID of the lesson.</param>
        /// <param name="lockType">Type of lock.</param>
        public DBLock GetSessionLock(string lessonID, LessonLockTypes lockType)
        {
            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                string sql = SELECT_SQL + " WHERE (lessonID = ?) AND (lockType = ?) AND (sessionID = ?)";

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)lockType;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        // HasRows guards the single Read, so an empty result gives null instead of
                        // reading a missing row. Only the first row is turned into a DBLock; any
                        // further matches are ignored.
                        if (rdr.HasRows)
                        {
                            rdr.Read();
                            return GetDBLock(rdr);
                        }

                        return null;
                    }
                }
            }
        }
        #endregion

        #region UpdateSessionLock
        /// <summary>
        /// Updates the session lock date to be the current date.
        /// </summary>
        /// <param name="lessonID">ID of the lesson to update.</param>
        /// <param name="lockType">Type of lock that needs updating.</param>
        public void UpdateSessionLock(string lessonID, LessonLockTypes lockType)
        {
            // Sets lockDate to the local current time on this session's rows for the lesson and
            // type. Rows of other sessions are untouched, and no match is not an error. A DBLock
            // read before this call keeps its old date, so LockExists with useLockDate true will
            // no longer find it.
            string sql = "UPDATE talmezoUserLocks SET lockDate = ? WHERE (lessonID = ?) AND (lockType = ?) AND (sessionID = ?)";

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@lockDate", OleDbType.Date)).Value = DateTime.Now;
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)lockType;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;

                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #region RemoveSessionLock
        /// <summary>
        /// Deletes only the current session's locks of this type on this lesson. AddSessionLock
        /// calls it to clear an earlier lock before inserting a new one.
        /// </summary>
        public void RemoveSessionLock(string lessonID, LessonLockTypes lockType)
        {
            string sql = "DELETE FROM talmezoUserLocks WHERE (lessonID = ?) AND (lockType = ?) AND (sessionID = ?)";

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@lockType", OleDbType.Integer)).Value = (int)lockType;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes all locks associated with the current session.
        /// </summary>
        public void RemoveSessionLocks()
        {
            // Deletes every lock row that carries the current session ID, across all lessons and
            // lock types.
            string sql = "DELETE FROM talmezoUserLocks WHERE (sessionID = ?)";

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes all locks on the given lesson associated with the current session.
        /// </summary>
        public void RemoveSessionLock(string lessonID)
        {
            // Unlike the two-argument overload, this one does not filter on lockType, so all of
            // the session's locks on this lesson are removed.
            string sql = "DELETE FROM talmezoUserLocks WHERE (lessonID = ?) AND (sessionID = ?)";

            using (BeltetraDbConnection conn = this.Database.GetNewConnection())
            {
                OleDbConnection DbConnection = conn.Connection;

                using (OleDbCommand cmd = new OleDbCommand(sql, DbConnection))
                {
                    (cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50)).Value = lessonID;
                    (cmd.Parameters.Add("@sessionID", OleDbType.VarWChar, 50)).Value = this.Database.SessionID;

                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #endregion
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns a read-only collection of lock records from the given data reader.
        /// </summary>
        protected ReadOnlyCollection<DBLock> GetLockList(OleDbDataReader rdr)
        {
            // Reads the reader from its current position to the end, so rows the caller has
            // already read are not included. An empty result gives an empty collection, not null,
            // and the read-only wrapper stops callers from adding or removing entries.
            List<DBLock> list = new List<DBLock>();

            while (rdr.Read())
            {
                list.Add(GetDBLock(rdr));
            }

            return new ReadOnlyCollection<DBLock>(list);
        }

        /// <summary>
        /// Builds a DBLock from the current row by column position in SELECT_SQL order, passing the
        /// lock type on as a plain int. GetString and GetDateTime throw on a database NULL, so a
        /// lock row with a NULL in any of these columns makes the whole read fail.
        /// </summary>
        protected DBLock GetDBLock(OleDbDataReader rdr)
        {
            return new DBLock(this.Database,
                              rdr.GetString(0),
                              rdr.GetString(1),
                              rdr.GetString(2),
                              rdr.GetString(3),
                              rdr.GetString(4),
                              rdr.GetDateTime(5),
                              rdr.GetInt32(6));
        }
        #endregion
        #endregion
    }
}
