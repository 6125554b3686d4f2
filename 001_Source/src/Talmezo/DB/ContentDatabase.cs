/*
 * Base for content databases. It holds connection details, user and machine identity, access
 * rights, and course, lessons, locks and milestones objects that each receive a reference back to
 * it. Query connections are handed out as BeltetraDbConnection wrappers that reuse a persistent
 * connection when one is set and otherwise open a new one. Validation runs four stages in order
 * (connection string, connection, structure, permissions) and raises begin and complete events
 * around each. A flag can cancel it between stages, and the result is cached. Talk support is
 * cached separately, and both caches are cleared when a persistent connection with a different
 * string is assigned. ConnectionHistory is a plain record of one past connection.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Security.Cryptography;

using Talmezo.Persistence;

namespace Talmezo.DB
{
    public abstract class ContentDatabase
    {
        protected OleDbConnection persistentConnection = null;
        /// <summary>
        /// Set by CancelValidation and cleared at the start of each Validate; checked before and
        /// after every stage event, so an event handler can cancel a run part-way.
        /// </summary>
        protected bool validationCancelled = false;
        /// <summary>
        /// Meaningful only once DatabaseValidated is true; Validate sets it false before the stage
        /// checks and true only after all of them pass.
        /// </summary>
        protected bool databaseValid = false;
        /// <summary>
        /// When true, supportsTalk holds a cached answer and SupportsTalk runs no further checks.
        /// </summary>
        protected bool talkValidated = false;
        protected bool supportsTalk = false;
        /// <summary>
        /// Created lazily by the Talk getter and kept afterwards; the PersistentConnection setter
        /// does not clear it.
        /// </summary>
        protected DBTalk talk = null;

        public string ConnectionString { get; protected set; }
        public string Title { get; protected set; }
        public string Location { get; protected set; }
        /// <summary>
        /// Subclasses override this; the base reports Unknown.
        /// </summary>
        public virtual DatabaseTypes DatabaseType { get { return DatabaseTypes.Unknown; } }
        public bool DatabaseValidated { get; protected set; } = false;
        public string CurrentUser { get; protected set; }
        public string CurrentMachine { get; protected set; }
        public string CurrentIPAddress { get; protected set; }
        public string SessionID { get; protected set; }
        public DatabaseAccessRights AccessRights { get; protected set; }

        public DBCourse Course { get; protected set; }
        public DBLessons Lessons { get; protected set; }
        public DBLocks Locks { get; protected set; }
        public DBMilestones Milestones { get; protected set; }

        // events for indicating database validation progress

        public event ValidationStageBeginEventHandler ValidationStageBegin;

        public event ValidationStageCompleteEventHandler ValidationStageComplete;

        public event ValidationCompleteEventHandler ValidationComplete;

        /// <summary>
        /// A null or empty user or machine name is replaced from SystemInformation, while IP
        /// address and session ID always come from there. The sub-objects are built last, so they
        /// receive this with every property already set.
        /// </summary>
        protected internal ContentDatabase(string connectionString, string title, string location, string currentUser, string currentMachine, DatabaseAccessRights rights)
        {
            ConnectionString = connectionString;
            Title = title;
            Location = location;
            CurrentUser = (String.IsNullOrEmpty(currentUser) ? SystemInformation.CurrentUser : currentUser);
            CurrentMachine = (String.IsNullOrEmpty(currentMachine) ? SystemInformation.MachineName : currentMachine);
            CurrentIPAddress = SystemInformation.IPAddress;
            SessionID = SystemInformation.SessionID;
            AccessRights = rights;
            Course = new DBCourse(this);
            Lessons = new DBLessons(this);
            Locks = new DBLocks(this);
            Milestones = new DBMilestones(this);
        }

        /// <summary>
        /// getter for the OleDbConnection object to be used in database queries
        /// </summary>
        internal BeltetraDbConnection GetNewConnection()
        {
            // A persistent connection is wrapped so that disposing the wrapper leaves it open.
            // Otherwise the wrapper opens a new connection immediately, and any error from Open
            // reaches the caller. Callers dispose the wrapper, as GetNextAutonumber does with
            // using.
            if (PersistentConnection != null)
            {
                return new BeltetraDbConnection(PersistentConnection);
            }
            return new BeltetraDbConnection(ConnectionString);
        }

        /// <summary>
        /// getter for the OleDbConnection object to be used in database queries
        /// </summary>
        internal string CurrentConnectionString
        {
            // Every validation and talk check uses this, so a persistent connection's string takes
            // precedence over ConnectionString.
            get
            {
                if (PersistentConnection != null)
                {
                    return PersistentConnection.ConnectionString;
                }
                return ConnectionString;
            }
        }

        /// <summary>
        /// property to get/set the persistent OleDbConnection object to be used in database queries
        /// </summary>
        public OleDbConnection PersistentConnection
        {
            get
            {
                return persistentConnection;
            }
            set
            {
                persistentConnection = value;

                // reset validation flags if persistent connection strings are different
                if ((value != null) && (value.ConnectionString != ConnectionString))
                {
                    DatabaseValidated = false;
                    talkValidated = false;
                }
            }
        }

        public override string ToString()
        {
            return Title;
        }

        /// <summary>
        /// Rights form a ladder ReadOnly &lt; ReadWrite &lt; Administrator &lt; Superuser, and a
        /// request is granted when AccessRights is at or above it; requesting None always succeeds.
        /// Any unnamed value matches only by absolute integer value, so a request of -3 is granted
        /// for rights of 3.
        /// </summary>
        public virtual bool HasAccessRights(DatabaseAccessRights rights)
        {
            switch (rights)
            {
                case DatabaseAccessRights.None:
                    return true;

                case DatabaseAccessRights.ReadOnly:
                    return (AccessRights != DatabaseAccessRights.None);

                case DatabaseAccessRights.ReadWrite:
                    return ((AccessRights == DatabaseAccessRights.ReadWrite) || (AccessRights == DatabaseAccessRights.Administrator) || (AccessRights == DatabaseAccessRights.Superuser));

                case DatabaseAccessRights.Administrator:
                    return ((AccessRights == DatabaseAccessRights.Administrator) || (AccessRights == DatabaseAccessRights.Superuser));

                case DatabaseAccessRights.Superuser:
                    return (AccessRights == DatabaseAccessRights.Superuser);

                default:
                    return ((Math.Abs(Convert.ToInt32(AccessRights)) == Math.Abs(Convert.ToInt32(rights))));
            }
        }

        // provide a mechanism to get the next table autonumber, for use by all update functions
        public virtual int GetNextAutonumber()
        {
            // The insert and the SELECT @@IDENTITY share one command and connection, since
            // @@IDENTITY reports the last identity generated on that connection. The inserted row
            // only carries the application revision in its ignored column.
            using (BeltetraDbConnection beltetra = GetNewConnection())
            {
                using (OleDbCommand cmd = beltetra.Connection.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO talmezoAutonumbers (ignored) VALUES (?)";
                    cmd.Parameters.AddWithValue("@ignored", SystemInformation.BELTETRARevision);
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    cmd.CommandText = "SELECT @@IDENTITY";
                    var value = cmd.ExecuteScalar();
                    // ExecuteScalar may return a non-int numeric type; an int is returned
                    // directly, and other IConvertible values such as decimal are converted using
                    // the current culture.
                    if (value is int)
                    {
                        return (int)value;
                    }

                    if (value is IConvertible)
                    {
                        return ((IConvertible)value).ToInt32(CultureInfo.CurrentCulture);
                    }

                    return (int)cmd.ExecuteScalar();
                }
            }
        } // GetNextAutonumber()

        public virtual bool SupportsTalk
        {
            get
            {
                if (!talkValidated)
                {
                    string connectionString = CurrentConnectionString;

                    // Before full validation has run, a blank connection string or a failed open
                    // (Support methods return null on success) caches false. Neither path raises
                    // validation events. Once validation has run, its outcome is not consulted
                    // here; the schema and rights checks below run directly, and both must return
                    // null.
                    if (!DatabaseValidated)
                    {
                        if (String.IsNullOrWhiteSpace(connectionString) || Support.CanOpenConnection(connectionString) != null)
                        {
                            supportsTalk = false;
                            talkValidated = true;
                            return false;
                        }
                    }
                    supportsTalk = ((Support.ValidateTalkSchema(connectionString) == null) && (Support.ValidateTalkRights(connectionString) == null));
                    talkValidated = true;
                }
                return supportsTalk;
            }
        }

        /// <summary>
        /// Not cached. When the current schema is not supported, reading DatabaseValid may trigger
        /// a full Validate with all its events before the older schema and rights are checked.
        /// </summary>
        public virtual bool SupportsTalkV1()
        {
            if (SupportsTalk)
            {
                return true;
            }

            if (DatabaseValid)
            {
                string connectionString = CurrentConnectionString;
                return ((Support.ValidateOldTalkSchema(connectionString) == null) && (Support.ValidateOldTalkRights(connectionString) == null));
            }
            return false;
        }

        public virtual DBTalk Talk
        {
            get
            {
                // Returns null while talk is unsupported; once created, the same instance is
                // returned from then on.
                if (SupportsTalk && talk == null)
                {
                    talk = new DBTalk(this);
                }
                return talk;
            }
        }

        public virtual bool DatabaseValid
        {
            get
            {
                // The first read runs a full validation; later reads return the cached result
                // until the PersistentConnection setter clears DatabaseValidated.
                if (!DatabaseValidated)
                {
                    Validate(true);
                }
                return databaseValid;
            }
        }

        /// <summary>
        /// ValidationComplete is raised exactly once on every return path. With validateDatabase
        /// false, only the connection string is checked, DatabaseValidated and databaseValid are
        /// left untouched, and true is returned. A connection-string failure also marks the
        /// database as validated and invalid, so DatabaseValid will not retry it.
        /// </summary>
        public virtual bool Validate(bool validateDatabase)
        {
            validationCancelled = false;
            if (!ValidateConnectionString())
            {
                DatabaseValidated = true;
                databaseValid = false;
                if (ValidationComplete != null) ValidationComplete(this, new ValidationCompleteEventArgs(databaseValid, validationCancelled));
                return false;
            }
            if (validateDatabase)
            {
                DatabaseValidated = true;
                databaseValid = false;
                // Short-circuit evaluation keeps the stage order and skips the later stages after
                // the first failure or cancellation, leaving databaseValid false.
                if (!ValidateConnection() || !ValidateStructure() || !ValidatePermissions())
                {
                    if (ValidationComplete != null) ValidationComplete(this, new ValidationCompleteEventArgs(databaseValid, validationCancelled));
                    return false;
                }

                databaseValid = true;
            }
            if (ValidationComplete != null) ValidationComplete(this, new ValidationCompleteEventArgs(databaseValid, validationCancelled));
            return true;
        }

        public virtual void CancelValidation()
        {
            // Takes effect at the next stage boundary; the next Validate call clears it again.
            validationCancelled = true;
        }

        // checks the connection string, doesn't validate anything yet requiring connectivity
        protected virtual bool ValidateConnectionString()
        {
            string description = "Checking connection parameters";
            Exception exception = null;

            if (!RaiseStageBegin(description)) return false;

            // Uses no connectivity: a blank string becomes the failure exception passed to the
            // complete event.
            if (String.IsNullOrWhiteSpace(CurrentConnectionString))
            {
                exception = new Exception("Connection string is empty");
            }
            return RaiseStageComplete(description, exception);
        }

        protected virtual bool ValidateConnection()
        {
            string description = "Checking connection";
            Exception exception = null;

            if (!RaiseStageBegin(description)) return false;

            exception = Support.CanOpenConnection(CurrentConnectionString);

            return RaiseStageComplete(description, exception);
        }

        protected virtual bool ValidateStructure()
        {
            string description = "Checking database structure";
            Exception exception = null;

            if (!RaiseStageBegin(description)) return false;

            exception = Support.ValidateContentDatabaseSchema(CurrentConnectionString);

            return RaiseStageComplete(description, exception);
        }

        protected virtual bool ValidatePermissions()
        {
            string description = "Checking database permissions";
            Exception exception = null;

            if (!RaiseStageBegin(description)) return false;

            exception = Support.ValidateContentDatabaseRights(CurrentConnectionString);

            return RaiseStageComplete(description, exception);
        }

        /// <summary>
        /// Returns false if cancellation was requested before the event or by one of its handlers;
        /// when already cancelled, no handlers are called.
        /// </summary>
        protected virtual bool RaiseStageBegin(string description)
        {
            if (validationCancelled)
            {
                return false;
            }

            ValidationStageBeginEventHandler handler = ValidationStageBegin;
            if (handler != null)
            {
                handler(this, new ValidationStageBeginEventArgs(description));
            }
            return !validationCancelled;
        }

        /// <summary>
        /// Handlers receive the stage's exception, which may be null. The result is false when the
        /// stage failed or cancellation was requested before or during the event.
        /// </summary>
        protected virtual bool RaiseStageComplete(string description, Exception ex)
        {
            if (validationCancelled)
            {
                return false;
            }

            ValidationStageCompleteEventHandler handler = ValidationStageComplete;
            if (handler != null)
            {
                handler(this, new ValidationStageCompleteEventArgs(description, ex));
            }
            if (ex != null)
            {
                return false;
            }
            if (validationCancelled)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Simple record filled once by its constructor; ConnectionAge is recomputed from
    /// LastConnection on every read.
    /// </summary>
    internal class ConnectionHistory
    {
        public SQLConnectorDatabase Connector { get; protected set; }
        public string ConnectionAge { get { return Support.GetAgeString(LastConnection); } }
        public string Username { get; protected set; }
        public string MachineName { get; protected set; }
        public string MachineIP { get; protected set; }
        public string OSVersion { get; protected set; }
        public string AppVersion { get; protected set; }
        public DateTime LastConnection { get; protected set; }
        public string LastCatalog { get; protected set; }

        protected internal ConnectionHistory(SQLConnectorDatabase connector, string username, string machineName, string machineIP, string osVersion, string appVersion, DateTime lastConnection, string lastCatalog)
        {
            Connector = connector;
            Username = username;
            MachineName = machineName;
            MachineIP = machineIP;
            OSVersion = osVersion;
            AppVersion = appVersion;
            LastConnection = lastConnection;
            LastCatalog = lastCatalog;
        }
    }
}
