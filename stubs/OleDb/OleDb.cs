// Stand-in for System.Data.OleDb, which (Jet/ACE for .mdb files, SQLOLEDB for SQL Server) does not work off Windows.
// Only the members ConnectAPI calls; the work is handed on to SQLite through Mono.Data.Sqlite:
//  - Jet/ACE connection strings: "Data Source" is the database file, an SQLite database standing for the .mdb.
//  - SQLOLEDB connection strings: "Data Source" is a folder standing for the server; each catalog is "<Initial Catalog>.db" in it.
//    User ID and Password are not checked (sign-in is not rebuilt).
// A missing database file fails Open, as Access does. Compiled in only where the OS is not Windows.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        Integer = 3,
        Date = 7,
        VarWChar = 202,
        LongVarWChar = 203,
    }

    public sealed class OleDbConnection : IDisposable
    {
        internal SqliteConnection Sqlite { get; private set; }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        public ConnectionState State
        {
            get { return (Sqlite == null) ? ConnectionState.Closed : Sqlite.State; }
        }

        public void Open()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            string file = Setting(builder, "Data Source");
            if (Setting(builder, "Provider").StartsWith("SQLOLEDB", StringComparison.OrdinalIgnoreCase))
                file = Path.Combine(file, Setting(builder, "Initial Catalog") + ".db");
            if (!File.Exists(file))
                throw new FileNotFoundException(string.Format("Could not find file '{0}'.", file), file);

            Sqlite = new SqliteConnection("Data Source=" + file);
            Sqlite.Open();
            using (var pragma = new SqliteCommand("PRAGMA busy_timeout = 10000", Sqlite))
                pragma.ExecuteNonQuery();
        }

        private static string Setting(DbConnectionStringBuilder builder, string key)
        {
            object value;
            return builder.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        public OleDbTransaction BeginTransaction()
        {
            return new OleDbTransaction(Sqlite.BeginTransaction());
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand("", this);
        }

        public void Close()
        {
            if (Sqlite != null)
                Sqlite.Dispose();
            Sqlite = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public sealed class OleDbTransaction : IDisposable
    {
        internal SqliteTransaction Sqlite { get; private set; }

        internal OleDbTransaction(SqliteTransaction transaction)
        {
            Sqlite = transaction;
        }

        public void Commit() { Sqlite.Commit(); }
        public void Rollback() { Sqlite.Rollback(); }
        public void Dispose() { Sqlite.Dispose(); }
    }

    public sealed class OleDbParameter
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// Parameters bind to the '?' marks by position, in the order added; their names are ignored, as OLE DB does.
    /// </summary>
    public sealed class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter Add(string name, OleDbType type, int size = 0)
        {
            var parameter = new OleDbParameter();
            Add(parameter);
            return parameter;
        }

        public OleDbParameter AddWithValue(string name, object value)
        {
            var parameter = new OleDbParameter { Value = value };
            Add(parameter);
            return parameter;
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private readonly OleDbConnection connection;
        private readonly OleDbTransaction transaction;

        public OleDbCommand(string commandText, OleDbConnection connection, OleDbTransaction transaction = null)
        {
            CommandText = commandText;
            this.connection = connection;
            this.transaction = transaction;
            Parameters = new OleDbParameterCollection();
        }

        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; private set; }

        /// <summary>
        /// the SQLite command: '?' marks outside quotes become @p0, @p1, ...; SELECT @@IDENTITY asks for the last inserted row id
        /// </summary>
        private SqliteCommand Build()
        {
            string text = CommandText.Trim();
            if (string.Equals(text, "SELECT @@IDENTITY", StringComparison.OrdinalIgnoreCase))
                text = "SELECT last_insert_rowid()";

            var sql = new StringBuilder();
            char quote = '\0';
            int index = 0;
            foreach (char c in text)
            {
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '?')
                {
                    sql.Append("@p" + index++);
                    continue;
                }
                sql.Append(c);
            }

            var command = new SqliteCommand(sql.ToString(), connection.Sqlite);
            if (transaction != null)
                command.Transaction = transaction.Sqlite;
            for (int i = 0; i < Parameters.Count; i++)
            {
                object value = Parameters[i].Value ?? DBNull.Value;
                if (value is Enum)
                    value = Convert.ToInt32(value);
                command.Parameters.Add(new SqliteParameter("@p" + i, value));
            }
            return command;
        }

        public int ExecuteNonQuery()
        {
            using (var command = Build())
                return command.ExecuteNonQuery();
        }

        /// <summary>
        /// the first column of the first row; whole numbers come back as Int32, as OLE DB gives COUNT(*) and Integer columns
        /// </summary>
        public object ExecuteScalar()
        {
            using (var command = Build())
                return OleDbDataReader.FromSqlite(command.ExecuteScalar());
        }

        public OleDbDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        /// <summary>
        /// with CommandBehavior.SchemaOnly the query is prepared, not run, so a missing table or column throws
        /// </summary>
        public OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            var command = Build();
            if (behavior == CommandBehavior.SchemaOnly)
                command.CommandText = "EXPLAIN " + command.CommandText;
            return new OleDbDataReader(command, command.ExecuteReader());
        }

        public void Dispose()
        {
        }
    }

    public sealed class OleDbDataReader : IDisposable
    {
        private readonly SqliteCommand command;
        private readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader)
        {
            this.command = command;
            this.reader = reader;
        }

        internal static object FromSqlite(object value)
        {
            return (value is long) ? (object)Convert.ToInt32(value) : value;
        }

        public bool HasRows { get { return reader.HasRows; } }
        public bool IsClosed { get { return reader.IsClosed; } }

        public bool Read() { return reader.Read(); }

        public object GetValue(int ordinal) { return FromSqlite(reader.GetValue(ordinal)); }
        public string GetString(int ordinal) { return (string)GetValue(ordinal); }
        public int GetInt32(int ordinal) { return Convert.ToInt32(reader.GetValue(ordinal)); }

        public DateTime GetDateTime(int ordinal)
        {
            object value = reader.GetValue(ordinal);
            return (value is DateTime) ? (DateTime)value : DateTime.Parse(Convert.ToString(value));
        }

        public void Close()
        {
            reader.Close();
            command.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
