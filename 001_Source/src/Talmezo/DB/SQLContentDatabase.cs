/*
 * Opens a content catalog on SQL Server by looking up its row in the connector's talmezoDBList.
 * That row gives the catalog's id, the login for its connection string and its title, and the
 * connector then supplies the current user's rights on it.
 */
using System;
using System.Data.OleDb;

namespace Talmezo.DB
{
    /// <summary>
    /// A content catalog on SQL Server, reached through the talmezoDBList row that its connector catalog holds for it.
    /// </summary>
    public class SQLContentDatabase : ContentDatabase
    {
        public SQLConnectorDatabase Connector { get; protected set; }
        public int DBId { get; protected set; }
        public string ContentCatalog { get; protected set; }
        public override DatabaseTypes DatabaseType { get { return DatabaseTypes.SqlServer; } }

        /// <summary>
        /// Starts with an empty connection string, the catalog name as title and None rights; the
        /// lookup below replaces them.
        /// </summary>
        public SQLContentDatabase(SQLConnectorDatabase connector, string contentCatalog, string currentUser = "", string currentMachine = "")
            : base("", contentCatalog, connector.ConnectorDataSource, currentUser, currentMachine, DatabaseAccessRights.None)
        {
            Connector = connector;
            ContentCatalog = contentCatalog;
            // -1 remains when no row names this catalog; in that case the connection string stays
            // "" and the title stays the catalog name.
            DBId = -1;

            using (BeltetraDbConnection conn = new BeltetraDbConnection(connector.ConnectionString))
            using (OleDbCommand cmd = new OleDbCommand("SELECT dbID, username, password, dbTitle FROM talmezoDBList WHERE (dbCatalogName = ?)", conn.Connection))
            {
                cmd.Parameters.Add("@dbCatalogName", OleDbType.VarWChar, 128).Value = contentCatalog;
                using (OleDbDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        DBId = rdr.GetInt32(0);
                        ConnectionString = Support.GetSQLServerConnectionString(connector.ConnectorDataSource, contentCatalog, rdr.GetString(1), rdr.GetString(2));
                        Title = rdr.GetString(3);
                    }
                }
            }

            // Runs even when no row matched, in which case it is called with DBId -1.
            AccessRights = connector.GetAccessRights(DBId, CurrentUser);
        }
    }
}
