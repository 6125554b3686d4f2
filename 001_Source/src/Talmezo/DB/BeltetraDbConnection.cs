using System.Data.OleDb;

namespace Talmezo.DB
{
    /// <summary>
    /// Provides a disposable object for ensuring that database connections are disposed as quickly as possible.
    /// If initiated with a persistent connection, it simply passes it through unchanged, acting as a no-op when disposed.
    /// If initiated with a connection string, a new connection is generated and opened, and it is disposed when done.
    /// </summary>
    internal class BeltetraDbConnection : System.IDisposable
    {
        public OleDbConnection Connection { get; protected set; }
        public bool IsPersistentConnection { get; protected set; }

        /// <summary>
        /// public constructor for persistent connections, does not dispose connection on close
        /// </summary>
        public BeltetraDbConnection(OleDbConnection oleDbConnection)
        {
            Connection = oleDbConnection;
            IsPersistentConnection = true;
        }

        /// <summary>
        /// public constructor to create a conneciton and open it
        /// </summary>
        public BeltetraDbConnection(string connectionString)
        {
            Connection = new OleDbConnection(connectionString);
            // Opened here so callers get a ready connection, whereas a persistent connection is
            // used in whatever state it was passed.
            Connection.Open();
            IsPersistentConnection = false;
        }

        #region Implementation of IDisposable

        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls are no-ops once this flag is set.
            if (!disposed)
            {
                // Nothing is released when disposing is false.
                if (disposing)
                {
                    if (Connection != null && !IsPersistentConnection)
                    {
                        // only dispose database connections that are not persistent connections
                        Connection.Dispose();
                    }
                    // Cleared for both kinds of connection, so after disposal the wrapper no
                    // longer hands out the caller's persistent connection either.
                    Connection = null;
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
