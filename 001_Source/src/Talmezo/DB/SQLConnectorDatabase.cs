/*
 * Reads the connector catalog over OleDb: which users are superusers, which users hold given
 * rights on a content catalog, and what rights one user has on it. Each query opens its own
 * connection from ConnectionString, which is built from the four connector settings.
 * GetAccessRights checks the superusers first, then the rights table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.OleDb;

namespace Talmezo.DB
{
    /// <summary>
    /// The connector catalog: the list of content catalogs (talmezoDBList) and their users' rights (talmezoDBUsers, talmezoDBUserRights).
    /// </summary>
    public class SQLConnectorDatabase
    {
        public string ConnectorDataSource { get; protected set; }
        public string ConnectorCatalog { get; protected set; }
        public string ConnectorUsername { get; protected set; }
        public string ConnectorPassword { get; protected set; }

        public string ConnectionString
        {
            get { return Support.GetSQLServerConnectionString(ConnectorDataSource, ConnectorCatalog, ConnectorUsername, ConnectorPassword); }
        }

        public bool DatabaseValid
        {
            // The catalog counts as valid only when the schema check returns null; every read runs
            // that check again.
            get { return Support.ValidateConnectorDatabaseSchema(ConnectionString) == null; }
        }

        public SQLConnectorDatabase(string dataSource, string catalog, string username, string password)
        {
            ConnectorDataSource = dataSource;
            ConnectorCatalog = catalog;
            ConnectorUsername = username;
            ConnectorPassword = password;
        }

        /// <summary>
        /// Gets the names of the superusers.
        /// </summary>
        public ReadOnlyCollection<string> GetSuperusers()
        {
            return GetUsernames("SELECT username FROM talmezoDBUsers WHERE (superUser <> 0)");
        }

        /// <summary>
        /// Gets the names of the users holding the given rights on the content database.
        /// </summary>
        public ReadOnlyCollection<string> GetUsers(SQLContentDatabase db, DatabaseAccessRights rights)
        {
            // The two ? placeholders receive DBId and the rights value as integers, in that order.
            return GetUsernames("SELECT u.username FROM talmezoDBUsers u INNER JOIN talmezoDBUserRights r ON (u.userID = r.userID) " +
                                "WHERE (r.dbID = ?) AND (r.rights = ?)", db.DBId, (int)rights);
        }

        /// <summary>
        /// Gets the rights of a user on the content database: Superuser for a superuser, else the rights row, else None.
        /// </summary>
        public DatabaseAccessRights GetAccessRights(int dbID, string username)
        {
            // A superuser gets Superuser whatever the rights table holds; this check runs its own
            // query on its own connection before the one below.
            if (GetSuperusers().Contains(username))
                return DatabaseAccessRights.Superuser;

            using (BeltetraDbConnection conn = new BeltetraDbConnection(ConnectionString))
            using (OleDbCommand cmd = new OleDbCommand("SELECT r.rights FROM talmezoDBUsers u INNER JOIN talmezoDBUserRights r ON (u.userID = r.userID) " +
                                                       "WHERE (r.dbID = ?) AND (u.username = ?)", conn.Connection))
            {
                // OleDb binds ? placeholders by position, so these must be added as dbID then
                // username; the names play no part in binding.
                cmd.Parameters.Add("@dbID", OleDbType.Integer).Value = dbID;
                cmd.Parameters.Add("@username", OleDbType.VarWChar, 32).Value = username;
                object rights = cmd.ExecuteScalar();
                // ExecuteScalar reads the first column of the first row; no matching row gives
                // null, and any result that is not an int gives None.
                return (rights is int) ? (DatabaseAccessRights)(int)rights : DatabaseAccessRights.None;
            }
        }

        protected ReadOnlyCollection<string> GetUsernames(string sql, params int[] parameters)
        {
            List<string> list = new List<string>();
            using (BeltetraDbConnection conn = new BeltetraDbConnection(ConnectionString))
            using (OleDbCommand cmd = new OleDbCommand(sql, conn.Connection))
            {
                // Every value is added under the same name; only the order counts, and it must
                // follow the ? placeholders in sql.
                foreach (int parameter in parameters)
                    cmd.Parameters.Add("@parameter", OleDbType.Integer).Value = parameter;
                using (OleDbDataReader rdr = cmd.ExecuteReader())
                {
                    // GetString expects a non-null text first column; names come back in reader
                    // order, duplicates included.
                    while (rdr.Read())
                        list.Add(rdr.GetString(0));
                }
            }
            return new ReadOnlyCollection<string>(list);
        }
    }
}
