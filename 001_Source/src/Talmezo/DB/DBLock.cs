using System;
using System.Data.OleDb;

namespace Talmezo.DB
    {
    /// <summary>
    /// Represents information about an "active" lock on a resource of a
    /// Talmezo database. The lock can be read/written to via the current
    /// ContentDatabase instance and methods exposed by this class.
    /// </summary>
    public class DBLock
        {
        #region Construction
        /// <summary>
        /// Creates a new lock object.
        /// </summary>
        protected internal DBLock (ContentDatabase database,
                                  string lessonID,
                                  string username,
                                  string machineName,
                                  string machineIP,
                                  string sessionID,
                                  DateTime lockDate,
                                  LessonLockTypes lockType)
            {
            // Values are stored as given, with no null checks. The setters are protected, so from
            // outside only Update changes LockDate after construction.
            this.Database = database;
            this.LessonID = lessonID;
            this.Username = username;
            this.MachineName = machineName;
            this.MachineIP = machineIP;
            this.SessionID = sessionID;
            this.LockDate = lockDate;
            this.LockType = lockType;
            }
        protected internal DBLock (ContentDatabase database,
                                   string lessonID,
                                   string username,
                                   string machineName,
                                   string machineIP,
                                   string sessionID,
                                   DateTime lockDate,
                                   int lockType)
            {
            this.Database = database;
            this.LessonID = lessonID;
            this.Username = username;
            this.MachineName = machineName;
            this.MachineIP = machineIP;
            this.SessionID = sessionID;
            this.LockDate = lockDate;
            // The int is cast without a range check, so an undefined stored value is kept as it
            // is. LockTypeDescription then reports it; for example, 42 gives "[unknown lock type
            // '42']".
            this.LockType = (LessonLockTypes)lockType;
            }
        #endregion
        #region Properties
        public ContentDatabase Database { get; protected set; }
        public string LessonID { get; protected set; }
        public string Username { get; protected set; }
        public string MachineName { get; protected set; }
        public string MachineIP { get; protected set; }
        /// <summary>
        /// The session ID assigned to this current database connection, which is assigned at
        /// the time of establishing a database connection.
        /// </summary>
        public string SessionID { get; protected set; }
        public DateTime LockDate { get; protected set; }
        /// <summary>
        /// Specifies the type of the lock (read, read/write, guide, lesson, etc)
        /// </summary>
        public LessonLockTypes LockType { get; protected set; }
        /// <summary>
        /// Gets the lock-type as a string.
        /// </summary>
        public string LockTypeDescription
            {
            get
                {
                switch (LockType)
                    {
                    case LessonLockTypes.Closed:
                        return "Closed";
                    case LessonLockTypes.ConnectionTest:
                        return "Connection Test";
                    case LessonLockTypes.EditGuide:
                        return "Editing Guide";
                    case LessonLockTypes.EditLesson:
                        return "Editing Lesson";
                    case LessonLockTypes.ReadGuide:
                        return "Reading Guide";
                    case LessonLockTypes.ReadLesson:
                        return "Reading Lesson";
                    case LessonLockTypes.Unknown:
                        return "[unknown]";
                    default:
                        // This branch is reached only for values outside the named cases, such as
                        // an undefined int passed through the second constructor.
                        return String.Format("[unknown lock type '{0}']", (int)LockType);
                    }
                }
            }
        /// <summary>
        /// Whether this lock provides (or infers) write access.
        /// </summary>
        public bool IsWriteLock
            {
            get
                {
                // Only the two Edit types count as write locks. Closed, ConnectionTest and Unknown
                // are neither write nor read locks, so both properties are false for them.
                switch (LockType)
                    {
                    case LessonLockTypes.EditLesson:
                        return true;
                    case LessonLockTypes.EditGuide:
                        return true;
                    default:
                        return false;
                    }
                }
            }
        /// <summary>
        /// Whether this lock provides (or infers) read-only access.
        /// </summary>
        public bool IsReadLock
            {
            get
                {
                switch (LockType)
                    {
                    case LessonLockTypes.ReadLesson:
                        return true;
                    case LessonLockTypes.ReadGuide:
                        return true;
                    default:
                        return false;
                    }
                }
            }
        public string LockAge
            {
            get { return Support.GetAgeString(LockDate); }
            }
        #endregion
        #region Public Methods
        /// <summary>
        /// Indicates whether or not the lock is valid, which is determined by whether
        /// the lock information exists within the lock database. Unless
        /// <paramref name="ignoreDate" /> is true, the lock's date is taken into
        /// account as well.
        /// </summary>
        /// <returns>True if the lock is valid; otherwise false if the lock is not.</returns>
        public bool IsValid (bool ignoreDate = false)
            {
            // The flag passed on is the inverse of ignoreDate: ignoreDate true calls LockExists
            // with false, and the default calls it with true.
            if (ignoreDate)
                return Database.Locks.LockExists (this, false);
            return Database.Locks.LockExists (this, true);
            }
        /// <summary>
        /// Updates the lock's "date" to the current time such that it appears
        /// as if the lock was updated recently.
        /// </summary>
        public void Update()
            {
            // The date changes in memory before the stored lock is updated, so UpdateLock receives
            // the new time. If UpdateLock throws, this instance already holds the new date. The
            // time is local (DateTime.Now).
            LockDate = DateTime.Now;
            Database.Locks.UpdateLock (this);
            }
        #endregion
        }
    }
