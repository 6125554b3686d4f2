using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.OleDb;

namespace Talmezo.DB
{
    /// <summary>
    /// The DBTalk class contains methods to get talk records from the database.
    /// </summary>
    public class DBTalk
    {
        /// <summary>
        /// Gets the database associated with the object.
        /// </summary>
        public ContentDatabase Database { get; protected set; }

        // The order by clause for post records.
        protected string POST_ORDER_BY = " ORDER BY lastModified DESC";

        // The select statement for post records.
        protected string POST_SELECT_SQL = "SELECT postID, applicationID, lessonID, sbid, postData, status, lastModified, revision FROM talkPosts";

        // The select statement for comment records.
        protected string COMMENT_SELECT_SQL = "SELECT commentID, postID, commentData, lastModified, revision FROM talkComments";

        // The order by clause for comment records.
        protected string COMMENT_ORDER_BY = " ORDER BY lastModified";
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the DBTalk class.
        /// </summary>
        /// <param name="db">The database that contains the talk tables.</param>
        protected internal DBTalk(ContentDatabase db)
        {
            // Validate.
            if (db == null)
            {
                // Every member goes through Database, so a null database is refused up front.
                throw new Exception("[db] cannot be null");
            }

            Database = db;
        }
        #endregion Constructors

        #region Configuration methods

        /// <summary>
        /// Checks the existance of the talk configuration record in the database.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>true if configuration exists; otherwise false.</returns>
        public bool ConfigurationExists(DBTalkConfiguration configuration)
        {
            if (configuration == null)
            {
                return false;
            }

            return ConfigurationExists(configuration.ConfigurationID);
        }

        /// <summary>
        /// Checks the existance of the talk configuration record in the database.
        /// </summary>
        /// <param name="configurationID">The configuration ID.</param>
        /// <returns>true if configuration exists; otherwise false.</returns>
        public bool ConfigurationExists(string configurationID)
        {
            // A null or empty ID is reported as missing without running a query.
            if (string.IsNullOrEmpty(configurationID))
            {
                return false;
            }

            string sql = "SELECT configurationID FROM talkConfiguration WHERE (configurationID = ?)";
            using (BeltetraDbConnection cConn = Database.GetNewConnection())
            {
                OleDbConnection conn = cConn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.Parameters.Add("@configurationID", OleDbType.VarWChar, 50).Value = configurationID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        // Only the presence of a row matters; no column is read.
                        return (rdr.HasRows);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the revision of the talk configuration record in the database.
        /// </summary>
        /// <param name="configurationID">The configuration ID.</param>
        /// <returns>The revision of the record.</returns>
        public string GetConfigurationRevision(string configurationID)
        {
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand("SELECT revision FROM talkConfiguration WHERE (configurationID = ?)", conn))
                {
                    cmd.Parameters.Add("@configurationID", OleDbType.VarWChar, 50).Value = configurationID;
                    // ExecuteScalar gives null when no row matches, so an unknown ID returns null.
                    return (string)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Gets a list of the configuration IDs in the database.
        /// </summary>
        /// <returns>A list of the configuration IDs in the database.</returns>
        public ReadOnlyCollection<string> GetConfigurationIDList()
        {
            // There is no ORDER BY, so IDs come back in the order the provider returns them.
            List<string> idList = new List<string>();
            string sql = "SELECT configurationID from talkConfiguration";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            idList.Add(rdr.GetString(0));
                        }

                        return new ReadOnlyCollection<string>(idList);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the number of configurations in the database.
        /// </summary>
        /// <returns>The number if configurations in the database.</returns>
        public int GetConfigurationCount()
        {
            string sql = "SELECT Count(*) AS ConfigurationCount FROM talkConfiguration";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // The unboxing cast succeeds only if the provider returns Count(*) as a 32-bit
                    // integer.
                    return (int)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Gets a configuration from the database.
        /// </summary>
        /// <param name="configurationID">The configuration ID.</param>
        /// <returns>The configuration.</returns>
        public DBTalkConfiguration GetConfiguration(string configurationID)
        {
            string sql = "SELECT configurationID, configurationData, lastModified, revision FROM talkConfiguration WHERE (configurationID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.Parameters.Add("@configurationID", OleDbType.VarWChar, 50).Value = configurationID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.HasRows)
                        {
                            rdr.Read(); // Go to the first record.
                            DBTalkConfiguration talkConfiguration = new DBTalkConfiguration(Database,
                                rdr.GetString(0),
                                rdr.GetString(1),
                                rdr.GetDateTime(2),
                                rdr.GetString(3));
                            return talkConfiguration;
                        }
                        else
                        {
                            // A missing configuration does not throw. The caller gets an unsaved
                            // object with empty data, an empty revision, and lastModified set to
                            // the OLE Automation base date, 30 December 1899. Nothing is inserted,
                            // so ConfigurationExists still returns false for this ID.
                            DBTalkConfiguration talkConfiguration = new DBTalkConfiguration(Database,
                                configurationID, "", DateTime.FromOADate(0), "");
                            return talkConfiguration;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a configuration to the database.
        /// </summary>
        /// <param name="configurationID">The configuration ID.</param>
        /// <param name="configurationData">A descriptive string for the configuration.</param>
        /// <returns>The new configuration.</returns>
        /// <remarks>
        /// If the configuration already exits then it is updated and returned.  If it does not 
        /// exits then it is created and returned.
        /// </remarks>
        public DBTalkConfiguration AddConfiguration(string configurationID, string configurationData)
        {
            // Validate
            if (string.IsNullOrEmpty(configurationData)) 
            { 
                // Null data is stored as an empty string.
                configurationData = ""; 
            }

            // If the configuration already exits then just save it.
            if (ConfigurationExists(configurationID))
            {
                // An existing record is saved with a new timestamp and revision, then read back.
                // The caller gets the stored values instead of a failed insert.
                SaveConfiguration(configurationID, configurationData);
                return GetConfiguration(configurationID);
            }

            string sql = "INSERT INTO talkConfiguration (configurationID, configurationData, lastModified, revision) VALUES (?, ?, ?, ?)";
            // Each insert stores a new revision ID, and each save replaces it with another new
            // one.
            string revision = Support.NewID();
            DateTime lastModified = DateTime.Now;
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // OleDb binds parameters by position. The Add order must match the column list
                    // of the INSERT.
                    cmd.Parameters.Add("@configurationID", OleDbType.VarWChar, 50).Value = configurationID;
                    cmd.Parameters.Add("@configurationData", OleDbType.LongVarWChar).Value = configurationData;
                    cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = lastModified;
                    cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = revision;
                    cmd.ExecuteNonQuery();

                    // The returned object carries the values just written, not a fresh read.
                    DBTalkConfiguration talkConfiguration = new DBTalkConfiguration(
                        Database, configurationID, configurationData, lastModified, revision);
                    return talkConfiguration;
                }
            }
        }

        /// <summary>
        /// Saves the configuration to the database.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <remarks>
        /// If the configuration is null then nothing is saved.
        /// If the configuration is not in the database then it is created and saved.
        /// </remarks>
        public void SaveConfiguration(DBTalkConfiguration configuration)
        {
            if (configuration != null)
            {
                // The timestamp and revision are created once here, so the database row and the
                // object get identical values.
                DateTime lastModified = DateTime.Now;
                string revision = Support.NewID();
                SaveConfiguration(configuration.ConfigurationID, configuration.ConfigurationData, lastModified, revision);
                // The object is updated only after the write returns. If the write throws, the
                // object keeps its old timestamp and revision.
                configuration.LastModified = lastModified;
                configuration.Revision = revision;
            }
        }
        /// <summary>
        /// Saves the configuration to the database.
        /// </summary>
        /// <param name="configurationID">The configuration ID.</param>
        /// <param name="configurationData">The configuration data.</param>
        /// <remarks>
        /// If the configurationID already exists its record is updated.
        /// If it does not already exist then a record is added to the database.
        /// </remarks>
        public void SaveConfiguration(string configurationID, string configurationData)
        {
            // Each call stamps the current local time and a new revision.
            SaveConfiguration(configurationID, configurationData, DateTime.Now, Support.NewID());
        }

        /// <summary>
        /// Saves the configuration to the database.
        /// </summary>
        /// <param name="configurationID">The configuration ID.</param>
        /// <param name="configurationData">The configuration data.</param>
        /// <param name="lastModified">The date the configuration was last modified.</param>
        /// <param name="revision">The revision.</param>
        /// <remarks>
        /// If the configurationID already exists its record is updated.
        /// If it does not already exist then a record is added to the database.
        /// </remarks>
        public void SaveConfiguration(string configurationID, string configurationData, DateTime lastModified, string revision)
        {
            // Validate
            if (string.IsNullOrEmpty(configurationData))
            {
                configurationData = "";
            }
            // An empty revision is replaced with a new ID, so the stored revision is never blank.
            if (string.IsNullOrEmpty(revision))
            {
                revision = Support.NewID();
            }

            // If the configurationID does not exist then create it.
            if (ConfigurationExists(configurationID) == false)
            {
                // AddConfiguration inserts the row and returns. The UPDATE below then still runs,
                // so the record ends up with this method's lastModified and revision, not the ones
                // AddConfiguration chose. AddConfiguration calls back into SaveConfiguration only
                // when the row exists, and this branch runs only when it does not, so the two
                // methods do not loop.
                AddConfiguration(configurationID, configurationData);
            }

            string sql = "UPDATE talkConfiguration SET configurationData = ?, lastModified = ?, revision = ? WHERE (configurationID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // Bound in SET order, with configurationID last for the WHERE marker.
                    cmd.Parameters.Add("@configurationData", OleDbType.LongVarWChar).Value = configurationData;
                    cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = lastModified;
                    cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = revision;
                    cmd.Parameters.Add("@configurationID", OleDbType.VarWChar, 50).Value = configurationID;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes a talk configuration from the database.
        /// </summary>
        /// <param name="configuration">The talk configuration.</param>
        public void RemoveConfiguration(DBTalkConfiguration configuration)
        {
            if (configuration != null)
            {
                RemoveConfiguration(configuration.ConfigurationID);
            }
        }

        /// <summary>
        /// Removes a talk configuration from the database.
        /// </summary>
        /// <param name="configurationID">The talk configurationID.</param>
        public void RemoveConfiguration(string configurationID)
        {
            // Deleting an unknown ID affects no rows and does not throw.
            string sql = "DELETE FROM talkConfiguration WHERE (configurationID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.Parameters.Add("@configurationID", OleDbType.VarWChar, 50).Value = configurationID;
                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion Configuration methods

        #region Post methods

        /// <summary>
        /// Gets all talk posts from the database.
        /// </summary>
        /// <returns>A collection of post objects.</returns>
        public ReadOnlyCollection<DBTalkPost> GetPosts()
        {
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                // POST_ORDER_BY starts with a space, so it can be appended directly after the
                // table name or a WHERE clause. Posts come newest first.
                using (OleDbCommand cmd = new OleDbCommand(POST_SELECT_SQL + POST_ORDER_BY, conn))
                {
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetPostList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets talk posts from the database for a specific lessonID.
        /// </summary>
        /// <param name="lessonID">The lesson ID to filter on.</param>
        /// <returns>A collection of post objects.</returns>
        public ReadOnlyCollection<DBTalkPost> GetPosts(string lessonID)
        {
            // If lessonID is null then return all posts.
            if (lessonID == null)
            {
                // An empty string is not treated like null. It still filters, and matches only
                // posts whose lessonID is empty.
                return GetPosts();
            }

            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(POST_SELECT_SQL + " WHERE (lessonID = ?)" + POST_ORDER_BY, conn))
                {
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetPostList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets talk posts from the database using the lessonID and sbid to filter.
        /// </summary>
        /// <param name="lessonID">The lesson ID to filter on.</param>
        /// <param name="sbid">The sbid to filter on.</param>
        /// <returns>A collection of post objects.</returns>
        public ReadOnlyCollection<DBTalkPost> GetPosts(string lessonID, string sbid)
        {
            // If lessonID is null then return all posts.
            if (lessonID == null)
            {
                return GetPosts();
            }
            // If sbid is null then filter just by lessonID
            if (sbid == null)
            {
                // A null sbid drops only that filter; lessonID still applies.
                return GetPosts(lessonID);
            }

            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(POST_SELECT_SQL + " WHERE (lessonID = ?) AND (sbid = ?)" + POST_ORDER_BY, conn))
                {
                    // lessonID and sbid are bound in the order their markers appear in the WHERE
                    // clause.
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    cmd.Parameters.Add("@sbid", OleDbType.VarWChar, 50).Value = sbid;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetPostList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets talk posts from the database filtered by applicationID, lessonID and sbid.
        /// </summary>
        /// <returns>A collection of post objects.</returns>
        public ReadOnlyCollection<DBTalkPost> GetPosts(string applicationID, string lessonID, string sbid)
        {
            // A thin alias. Null arguments widen the filter exactly as described for
            // GetApplicationPosts.
            return (GetApplicationPosts(applicationID, lessonID, sbid));
        }


        /// <summary>
        /// Gets talk posts from the database filtered by applicationID.
        /// </summary>
        /// <param name="applicationID">The application ID to filter on.</param>
        /// <returns>A collection of post objects.</returns>
        public ReadOnlyCollection<DBTalkPost> GetApplicationPosts(string applicationID)
        {
            // If applicationID is null then return all posts.
            if (applicationID == null)
            {
                return GetPosts();
            }

            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(POST_SELECT_SQL + " WHERE (applicationID = ?)" + POST_ORDER_BY, conn))
                {
                    cmd.Parameters.Add("@applicationID", OleDbType.VarWChar, 50).Value = applicationID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetPostList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets talk posts from the database filtered by applicationID and lessonID.
        /// </summary>
        /// <param name="applicationID">The application ID to filter on.</param>
        /// <param name="lessonID">The lesson ID to filter on.</param>
        /// <returns>A collection of post objects.</returns>
        public ReadOnlyCollection<DBTalkPost> GetApplicationPosts(string applicationID, string lessonID)
        {
            // If applicationID is null then just get posts by lessonID.
            if (applicationID == null)
            {
                // This falls back to GetPosts(lessonID). If lessonID is also null, that returns
                // every post.
                return GetPosts(lessonID);
            }
            // If lessonID is null then just get posts by applicationID.
            if (lessonID == null)
            {
                return GetApplicationPosts(applicationID);
            }

            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(POST_SELECT_SQL + " WHERE (applicationID = ?) AND (lessonID = ?)" + POST_ORDER_BY, conn))
                {
                    cmd.Parameters.Add("@applicationID", OleDbType.VarWChar, 50).Value = applicationID;
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetPostList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets talk posts from the database filtered by applicationID and lessonID.
        /// </summary>
        /// <param name="applicationID">The application ID to filter on.</param>
        /// <param name="lessonID">The lesson ID to filter on.</param>
        /// <param name="sbid">The sbid to filter on.</param>
        /// <returns>A collection of post objects.</returns>
        /// <remarks>
        /// If applicationID is null then just posts on lessonID and sbid are returned.
        /// If lessonID is null then just posts on applicationID are returned.
        /// If sbid is null then just posts on applicationID and lessonID are returned.
        /// </remarks>
        public ReadOnlyCollection<DBTalkPost> GetApplicationPosts(string applicationID, string lessonID, string sbid)
        {
            // Null arguments drop filters in this order. For example, (null, "L1", "S1") filters
            // on lesson and sbid. ("A", null, "S1") filters on application only, because a null
            // lessonID also discards sbid. ("A", "L1", null) filters on application and lesson.
            if (applicationID == null)
            {
                return GetPosts(lessonID, sbid);
            }
            if (lessonID == null)
            {
                return GetApplicationPosts(applicationID);
            }
            if (sbid == null)
            {
                return GetApplicationPosts(applicationID, lessonID);
            }

            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                // Markers are bound in the order applicationID, lessonID, sbid, matching the WHERE
                // clause.
                using (OleDbCommand cmd = new OleDbCommand(POST_SELECT_SQL + " WHERE (applicationID = ?) AND (lessonID = ?) AND (sbid = ?)" + POST_ORDER_BY, conn))
                {
                    cmd.Parameters.Add("@applicationID", OleDbType.VarWChar, 50).Value = applicationID;
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    cmd.Parameters.Add("@sbid", OleDbType.VarWChar, 50).Value = sbid;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetPostList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the number of posts in the database.
        /// </summary>
        /// <returns>The number if posts in the database.</returns>
        public int GetPostCount()
        {
            string sql = "SELECT Count(*) AS PostCount FROM talkPosts";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // The unboxing cast succeeds only if the provider returns Count(*) as a 32-bit
                    // integer.
                    return (int)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Checks for the existance of the post in the database.
        /// </summary>
        /// <param name="post">The post to check for.</param>
        /// <returns>true if the post exists; otherwise false.</returns>
        public bool PostExists(DBTalkPost post)
        {
            // Validate.
            if (post == null)
            {
                return false;
            }

            return PostExists(post.PostID);
        }

        /// <summary>
        /// Checks for the existance of the post in the database.
        /// </summary>
        /// <param name="postID">The post to check for.</param>
        /// <returns>true if the post exists; otherwise false.</returns>
        public bool PostExists(string postID)
        {
            // Validate.
            if (string.IsNullOrEmpty(postID))
            {
                // A null or empty ID is reported as missing without running a query.
                return false;
            }

            string sql = "SELECT postID FROM talkPosts WHERE (postID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return (rdr.HasRows);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the status of a post from the database.
        /// </summary>
        /// <param name="postID">The post ID.</param>
        /// <returns>The status of the post.</returns>
        public int GetPostStatus(string postID)
        {
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand("SELECT status FROM talkPosts WHERE (postID = ?)", conn))
                {
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    object status = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches. Here an unknown post is an
                    // error, not a default status.
                    if (status == null)
                    {
                        throw new Exception(string.Format("Talk post '{0}' was not found in the database.", postID));
                    }
                    return (int)status;
                }
            }
        }

        /// <summary>
        /// Gets the revision of a post in the database.
        /// </summary>
        /// <param name="postID">The post ID.</param>
        /// <returns>The revision of the post.</returns>
        public string GetPostRevision(string postID)
        {
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand("SELECT revision FROM talkPosts WHERE (postID = ?)", conn))
                {
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    // ExecuteScalar gives null when no row matches, so an unknown ID returns null.
                    return (string)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Gets a post in the database.
        /// </summary>
        /// <param name="postID">The post ID.</param>
        /// <returns>The post.</returns>
        public DBTalkPost GetPost(string postID)
        {
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(POST_SELECT_SQL + " WHERE (postID = ?)", conn))
                {
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        // Unlike GetConfiguration, an unknown post ID throws instead of returning
                        // an empty object.
                        if (!rdr.HasRows)
                        {
                            throw new Exception(string.Format("Talk post '{0}' was not found in the database.", postID));
                        }
                        rdr.Read();
                        return GetDBTalkPost(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a post to the database.
        /// </summary>
        /// <param name="applicationID">The application id associated with the post.</param>
        /// <param name="lessonID">The lesson ID associated with the post.</param>
        /// <param name="sbid">Thd slide behind ID associated with the post.</param>
        /// <param name="postData">The post text data.</param>
        /// <returns>The new post object.</returns>
        /// <remarks>The revision and status are automatically added to the database
        /// when the record is created.  The revision is set to a new ID and the status is set to 1.
        /// Lastmodified is set to the current date and time.</remarks> 
        public DBTalkPost AddPost(string applicationID, string lessonID, string sbid, string postData)
        {
            // New posts created through this overload start with status 1.
            return (AddPost(applicationID, lessonID, sbid, postData, 1));
        }

        /// <summary>
        /// Adds a post to the database.
        /// </summary>
        /// <param name="applicationID">The application id associated with the post.</param>
        /// <param name="lessonID">The lesson ID associated with the post.</param>
        /// <param name="sbid">Thd slide behind ID associated with the post.</param>
        /// <param name="postData">The post text data.</param>
        /// <param name="status">The post status.</param>
        /// <returns>The new post object.</returns>
        /// <remarks>The revision is automatically added to the database
        /// when the record is created.  The revision is set to a new ID.
        /// Lastmodified is set to the current date and time.</remarks> 
        public DBTalkPost AddPost(string applicationID, string lessonID, string sbid, string postData, int status)
        {
            // The post ID and the revision are two separate new IDs. The revision is replaced on
            // every save, while the post ID stays fixed.
            string postID = Support.NewID();
            string revision = Support.NewID();
            DateTime lastModified = DateTime.Now;
            return AddPost(postID, applicationID, lessonID, sbid, postData, status, lastModified, revision);
        }
        /// <summary>
        /// Adds a post to the database.
        /// </summary>
        /// <param name="postID">The post ID.</param>
        /// <param name="applicationID">The application ID associated with the post.</param>
        /// <param name="lessonID">The lesson ID associated with the post.</param>
        /// <param name="sbid">Thd slide behind ID associated with the post.</param>
        /// <param name="postData">The post text data.</param>
        /// <param name="status">The post status.</param>
        /// <param name="lastModified">The date and time the post was last modified.</param>
        /// <param name="revision">The revision ID.</param>
        /// <returns>The new post object.</returns>
        public DBTalkPost AddPost(string postID, string applicationID, string lessonID, string sbid, string postData, int status, DateTime lastModified, string revision)
        {
            // The postID is inserted as given. This method does not check whether it already
            // exists.
            string sql = "INSERT INTO talkPosts (postID, applicationID, lessonID, sbid, postData, status, lastModified, revision) VALUES (?, ?, ?, ?, ?, ?, ?, ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // OleDb binds by position. The Add order must match the column list of the
                    // INSERT.
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    cmd.Parameters.Add("@applicationID", OleDbType.VarWChar, 50).Value = applicationID;
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    cmd.Parameters.Add("@sbid", OleDbType.VarWChar, 50).Value = sbid;
                    cmd.Parameters.Add("@postData", OleDbType.LongVarWChar).Value = postData;
                    cmd.Parameters.Add("@status", OleDbType.Integer).Value = status;
                    cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = lastModified;
                    cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = revision;
                    cmd.ExecuteNonQuery();

                    // The returned object carries the values just written, not a fresh read.
                    DBTalkPost talkPost = new DBTalkPost(Database, postID,  applicationID, lessonID, sbid, postData, status, lastModified, revision);
                    return talkPost;
                }
            }
        }

        /// <summary>
        /// Saves the post in the database.
        /// </summary>
        /// <param name="post">The post to save.</param>
        /// <remarks>
        /// If the post is null then nothing is done.
        /// </remarks>
        public void SavePost(DBTalkPost post)
        {
            if (post != null)
            {
                // The timestamp and revision are created once, so the row and the object get
                // identical values. The object is updated only after the write returns.
                DateTime lastModified = DateTime.Now;
                string revision = Support.NewID();
                SavePost(post.PostID, post.ApplicationID, post.LessonID, post.SBID, post.PostData, post.Status, lastModified, revision);
                post.LastModified = lastModified;
                post.Revision = revision;
            }
        }

        /// <summary>
        /// Saves the post in the database.
        /// </summary>
        /// <param name="postID">The post ID.</param>
        /// <param name="applicationID">The application ID associated with the post.</param>
        /// <param name="lessonID">The lesson ID associated with the post.</param>
        /// <param name="sbid">Thd slide behind ID associated with the post.</param>
        /// <param name="postData">The post text data.</param>
        /// <remarks>
        /// The post status is unchanged.
        /// Lastmodified is set to the current date and time.
        /// </remarks>
        public void SavePost(string postID, string applicationID, string lessonID, string sbid, string postData)
        {
            // Status is read from the database first, so this overload leaves it unchanged.
            // GetPostStatus throws for an unknown postID, so the method fails before any update
            // runs.
            SavePost(postID, applicationID, lessonID, sbid, postData, GetPostStatus(postID), DateTime.Now, Support.NewID());
        }

        /// <summary>
        /// Saves the post in the database.
        /// </summary>
        /// <param name="postID">The post ID.</param>
        /// <param name="applicationID">The application ID associated with the post.</param>
        /// <param name="lessonID">The lesson ID associated with the post.</param>
        /// <param name="sbid">Thd slide behind ID associated with the post.</param>
        /// <param name="postData">The post text data.</param>
        /// <param name="status">The post status.</param>
        /// <remarks>
        /// Lastmodified is set to the current date and time.
        /// </remarks>
        public void SavePost(string postID, string applicationID, string lessonID, string sbid, string postData, int status)
        {
            SavePost(postID, applicationID, lessonID, sbid, postData, status, DateTime.Now, Support.NewID());
        }

        /// <summary>
        /// Saves the post in the database.
        /// </summary>
        /// <param name="postID">The post ID.</param>
        /// <param name="applicationID">The application ID associated with the post.</param>
        /// <param name="lessonID">The lesson ID associated with the post.</param>
        /// <param name="sbid">Thd slide behind ID associated with the post.</param>
        /// <param name="postData">The post text data.</param>
        /// <param name="status">The post status.</param>
        /// <param name="lastModified">The date and time the post was last modified.</param>
        /// <param name="revision">The revision ID.</param>
        public void SavePost(string postID, string applicationID, string lessonID, string sbid, string postData, int status, DateTime lastModified, string revision)
        {
            // Every column except postID is overwritten. An unknown postID updates no rows and
            // raises no error.
            string sql = "UPDATE talkPosts SET applicationID = ?, lessonID = ?, sbid = ?, postData = ?, status = ?, lastModified = ?, revision = ? WHERE (postID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // Bound in SET order, with postID last for the WHERE marker.
                    cmd.Parameters.Add("@applicationID", OleDbType.VarWChar, 50).Value = applicationID;
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    cmd.Parameters.Add("@sbid", OleDbType.VarWChar, 50).Value = sbid;
                    cmd.Parameters.Add("@postData", OleDbType.LongVarWChar).Value = postData;
                    cmd.Parameters.Add("@status", OleDbType.Integer).Value = status;
                    cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = lastModified;
                    cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = revision;
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Removes a post from the database.
        /// </summary>
        /// <param name="post">The post to remove.</param>
        /// <remarks>
        /// Comments are automatically removed when a post is removed from the database.
        /// </remarks>
        public void RemovePost(DBTalkPost post)
        {
            if (post != null)
            {
                RemovePost(post.PostID);
            }
        }
        /// <summary>
        /// Removes a post from the database.
        /// </summary>
        /// <param name="postID">The post ID.</param>
        /// <remarks>
        /// Comments are automatically removed when a post is removed from the database.
        /// </remarks>
        public void RemovePost(string postID)
        {
            // Comments are deleted before the post, so no comment row is left pointing at a
            // removed post. Both deletes share one connection but no transaction. If the post
            // delete fails, the comments are already gone.
            string commentsSql = "DELETE FROM talkComments WHERE (postID = ?)";
            string postSql = "DELETE FROM talkPosts WHERE (postID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(commentsSql, conn))
                {
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    cmd.ExecuteNonQuery();
                }
                using (OleDbCommand cmd = new OleDbCommand(postSql, conn))
                {
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Gets a ReadOnlyCollection of post objects.
        /// </summary>
        /// <param name="rdr">The data reader containing post records.</param>
        /// <returns>A list of post objects.</returns>
        protected ReadOnlyCollection<DBTalkPost> GetPostList(OleDbDataReader rdr)
        {
            List<DBTalkPost> list = new List<DBTalkPost>();
            // Reads to the end of the reader, so the caller must not have advanced it past rows it
            // wants included.
            while (rdr.Read())
            {
                list.Add(GetDBTalkPost(rdr));
            }
            return new ReadOnlyCollection<DBTalkPost>(list);
        }

        /// <summary>
        /// Gets the current post in the data reader.
        /// </summary>
        /// <param name="rdr">The data reader.</param>
        /// <returns>The post object.</returns>
        protected DBTalkPost GetDBTalkPost(OleDbDataReader rdr)
        {
            // Indexes 0 to 7 follow the column order in POST_SELECT_SQL. Changing that text means
            // changing these indexes. status is read as a 32-bit integer, and every other column
            // except lastModified as a string.
            DBTalkPost post = new DBTalkPost(Database,
                rdr.GetString(0),
                rdr.GetString(1),
                rdr.GetString(2),
                rdr.GetString(3),
                rdr.GetString(4),
                rdr.GetInt32(5),
                rdr.GetDateTime(6),
                rdr.GetString(7));
            return post;
        }

        #endregion Post methods

        #region Comment methods

        /// <summary>
        /// Gets all comments in the database.
        /// </summary>
        /// <returns>A collection of comments.</returns>
        public ReadOnlyCollection<DBTalkComment> GetComments()
        {
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                // Comments come oldest first, the reverse of the order used for posts.
                using (OleDbCommand cmd = new OleDbCommand(COMMENT_SELECT_SQL + COMMENT_ORDER_BY, conn))
                {
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetCommentList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets all comments for a post.
        /// </summary>
        /// <param name="postID">The post ID</param>
        /// <returns>A collection of comments for the post.</returns>
        public ReadOnlyCollection<DBTalkComment> GetComments(string postID)
        {
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(COMMENT_SELECT_SQL + " WHERE (postID = ?)" + COMMENT_ORDER_BY, conn))
                {
                    // An unknown postID gives an empty collection.
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return GetCommentList(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Gets all comments for a post collection.
        /// </summary>
        /// <param name="posts">The posts.</param>
        /// <returns>A collection of comments for the posts.</returns>
        public ReadOnlyCollection<DBTalkComment> GetComments(ReadOnlyCollection<DBTalkPost> posts)
        {
            // A null posts collection returns an empty list without opening a connection. An empty
            // collection reads every comment and keeps none.
            List<DBTalkComment> list = new List<DBTalkComment>();
            if (posts == null)
            {
                return new ReadOnlyCollection<DBTalkComment>(list);
            }

            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                // Reads every comment in the table and filters in memory, so the cost grows with
                // the total comment count times the number of posts. For example, 1,000 comments
                // and 20 posts mean up to 20,000 ID comparisons.
                using (OleDbCommand cmd = new OleDbCommand(COMMENT_SELECT_SQL + COMMENT_ORDER_BY, conn))
                {
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        // Kept rows stay in lastModified order, because the filter adds them in
                        // the order they are read.
                        while (rdr.Read())
                        {
                            // If the post ID is in the posts collection then add it to the list to be returned.
                            if (PostIDInCollection(rdr.GetString(1), posts))
                            {
                                list.Add(GetDBTalkComment(rdr));
                            }
                        }
                    }
                }
            }
            return new ReadOnlyCollection<DBTalkComment>(list);
        }

        /// <summary>
        /// Removes the comments associated with a post from the database.
        /// </summary>
        /// <param name="postID">The post ID.</param>
        public void RemoveComments(string postID)
        {
            // Deletes only the comments; the post itself stays. An ID with no comments affects no
            // rows.
            string sql = "DELETE FROM talkComments WHERE (postID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Gets the number of comments in the database.
        /// </summary>
        /// <returns>The number if comments in the database.</returns>
        public int GetCommentCount()
        {
            string sql = "SELECT Count(*) AS CommentCount FROM talkComments";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // The unboxing cast succeeds only if the provider returns Count(*) as a 32-bit
                    // integer.
                    return (int)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Checks for the existance of the comment in the database.
        /// </summary>
        /// <param name="comment">The comment to check for.</param>
        /// <returns>true if the comment exists; otherwise false.</returns>
        public bool CommentExists(DBTalkComment comment)
        {
            // Validate.
            if (comment == null)
            {
                return false;
            }

            return CommentExists(comment.CommentID);
        }

        /// <summary>
        /// Checks for the existance of the comment in the database.
        /// </summary>
        /// <param name="commentID">The comment to check for.</param>
        /// <returns>true if the comment exists; otherwise false.</returns>
        public bool CommentExists(string commentID)
        {


            // Validate.
            if (string.IsNullOrEmpty(commentID))
            {
                // A null or empty ID is reported as missing without running a query.
                return false;
            }

            string sql = "SELECT commentID FROM talkComments WHERE (commentID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.Parameters.Add("@commentID", OleDbType.VarWChar, 50).Value = commentID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        return (rdr.HasRows);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the revision of a comment in the database.
        /// </summary>
        /// <param name="commentID">The comment ID.</param>
        /// <returns>The comment revision.</returns>
        public string GetCommentRevision(string commentID)
        {
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand("SELECT revision FROM talkComments WHERE (commentID = ?)", conn))
                {
                    cmd.Parameters.Add("@commentID", OleDbType.VarWChar, 50).Value = commentID;
                    // ExecuteScalar gives null when no row matches, so an unknown ID returns null.
                    return (string)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Gets a comment from the database.
        /// </summary>
        /// <param name="commentID">The comment ID.</param>
        /// <returns>The comment.</returns>
        public DBTalkComment GetComment(string commentID)
        {
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(COMMENT_SELECT_SQL + " WHERE (commentID = ?)", conn))
                {
                    cmd.Parameters.Add("@commentID", OleDbType.VarWChar, 50).Value = commentID;
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        // An unknown comment ID throws, as GetPost does for posts.
                        if (!rdr.HasRows)
                        {
                            throw new Exception(string.Format("Talk comment '{0}' was not found in the database.", commentID));
                        }
                        rdr.Read();
                        return GetDBTalkComment(rdr);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a comment to the database.
        /// </summary>
        /// <param name="postID">The post ID associated with the comment.</param>
        /// <param name="commentData">The comment text data.</param>
        /// <returns>The new comment object.</returns>
        /// <remarks>The revision is automatically added to the database
        /// when the record is created.  The revision is set to a new ID.
        /// Lastmodified is set to the current date and time.</remarks> 
        public DBTalkComment AddComment(string postID, string commentData)
        {
            // The comment ID and the revision are two separate new IDs. Only the revision changes
            // on later saves.
            string commentID = Support.NewID();
            string revision = Support.NewID();
            DateTime lastModified = DateTime.Now;
            return AddComment(commentID, postID, commentData, lastModified, revision);
        }

        /// <summary>
        /// Adds a comment to the database.
        /// </summary>
        /// <param name="commentID">The comment ID.</param>
        /// <param name="postID">The post ID associated with the comment.</param>
        /// <param name="commentData">The comment text data.</param>
        /// <param name="lastModified">The date and time the comment was last modified.</param>
        /// <param name="revision">The revision ID.</param>
        /// <returns>The new comment object.</returns>
        public DBTalkComment AddComment(string commentID, string postID, string commentData, DateTime lastModified, string revision)
        {
            // postID is written as given. It is not checked against talkPosts.
            string sql = "INSERT INTO talkComments (commentID, postID, commentData, lastModified, revision) VALUES (?, ?, ?, ?, ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // OleDb binds by position. The Add order must match the column list of the
                    // INSERT.
                    cmd.Parameters.Add("@commentID", OleDbType.VarWChar, 50).Value = commentID;
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    cmd.Parameters.Add("@commentData", OleDbType.LongVarWChar).Value = commentData;
                    cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = lastModified;
                    cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = revision;
                    cmd.ExecuteNonQuery();

                    DBTalkComment talkComment = new DBTalkComment(Database, commentID, postID, commentData, lastModified, revision);
                    return talkComment;
                }
            }
        }

        /// <summary>
        /// Saves the comment in the database.
        /// </summary>
        /// <param name="comment">The comment to save.</param>
        /// <remarks>
        /// If the comment is null then nothing happens.
        /// </remarks>
        public void SaveComment(DBTalkComment comment)
        {
            if (comment != null)
            {
                // The timestamp and revision are created once, so the row and the object match.
                // The object is updated only after the write returns.
                DateTime lastModified = DateTime.Now;
                string revision = Support.NewID();
                SaveComment(comment.CommentID, comment.PostID, comment.CommentData, lastModified, revision);
                comment.LastModified = lastModified;
                comment.Revision = revision;
            }
        }

        /// <summary>
        /// Saves the comment in the database.
        /// </summary>
        /// <param name="commentID">The comment ID.</param>
        /// <param name="postID">The post ID associated with the comment.</param>
        /// <param name="commentData">The comment text data.</param>
        /// <remarks>
        /// Lastmodified is set to the current date and time.
        /// </remarks>
        public void SaveComment(string commentID, string postID, string commentData)
        {
            SaveComment(commentID, postID, commentData, DateTime.Now, Support.NewID());
        }

        /// <summary>
        /// Saves the comment in the database.
        /// </summary>
        /// <param name="commentID">The comment ID.</param>
        /// <param name="postID">The post ID associated with the comment.</param>
        /// <param name="commentData">The comment text data.</param>
        /// <param name="lastModified">The date and time the comment was last modified.</param>
        /// <param name="revision">The revision ID.</param>
        public void SaveComment(string commentID, string postID, string commentData, DateTime lastModified, string revision)
        {
            // postID is in the SET list, so a save can move a comment to another post. An unknown
            // commentID updates no rows and raises no error.
            string sql = "UPDATE talkComments SET postID = ?, commentData = ?, lastModified = ?, revision = ? WHERE (commentID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // Bound in SET order, with commentID last for the WHERE marker.
                    cmd.Parameters.Add("@postID", OleDbType.VarWChar, 50).Value = postID;
                    cmd.Parameters.Add("@commentData", OleDbType.LongVarWChar).Value = commentData;
                    cmd.Parameters.Add("@lastModified", OleDbType.Date).Value = lastModified;
                    cmd.Parameters.Add("@revision", OleDbType.VarWChar, 50).Value = revision;
                    cmd.Parameters.Add("@commentID", OleDbType.VarWChar, 50).Value = commentID;
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Removes a comment from the database.
        /// </summary>
        /// <param name="comment">The comment to remove.</param>
        public void RemoveComment(DBTalkComment comment)
        {
            if (comment != null)
            {
                RemoveComment(comment.CommentID);
            }
        }
        /// <summary>
        /// Removes a comment from the database.
        /// </summary>
        /// <param name="commentID">The comment ID.</param>
        public void RemoveComment(string commentID)
        {
            // Deleting an unknown ID affects no rows and does not throw.
            string sql = "DELETE FROM talkComments WHERE (commentID = ?)";
            using (BeltetraDbConnection cn = Database.GetNewConnection())
            {
                OleDbConnection conn = cn.Connection;
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.Parameters.Add("@commentID", OleDbType.VarWChar, 50).Value = commentID;
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Gets a ReadOnlyCollection of comment objects.
        /// </summary>
        /// <param name="rdr">The data reader containing comment records.</param>
        /// <returns>A list of comment objects.</returns>
        protected ReadOnlyCollection<DBTalkComment> GetCommentList(OleDbDataReader rdr)
        {
            List<DBTalkComment> list = new List<DBTalkComment>();
            while (rdr.Read())
            {
                list.Add(GetDBTalkComment(rdr));
            }
            return new ReadOnlyCollection<DBTalkComment>(list);
        }

        /// <summary>
        /// Gets the comment at the current position of the reader.
        /// </summary>
        /// <param name="rdr">The data reader with position set.</param>
        /// <returns>The comment object.</returns>
        protected DBTalkComment GetDBTalkComment(OleDbDataReader rdr)
        {
            // Indexes 0 to 4 follow the column order in COMMENT_SELECT_SQL. Changing that text
            // means changing these indexes.
            DBTalkComment comment = new DBTalkComment(Database,
                rdr.GetString(0),
                rdr.GetString(1),
                rdr.GetString(2),
                rdr.GetDateTime(3),
                rdr.GetString(4));
            return comment;
        }

        /// <summary>
        /// Checks for a post ID existing in a post collection.
        /// </summary>
        /// <param name="postID">The post ID to check for.</param>
        /// <param name="posts">The post collection to check in.</param>
        /// <returns>true if the postID is found; otherwise false.</returns>
        protected bool PostIDInCollection(string postID, ReadOnlyCollection<DBTalkPost> posts)
        {
            // Validation.
            if (string.IsNullOrEmpty(postID))
            {
                // A row whose postID is null or empty never matches any post.
                return false;
            }

            // A linear scan using string ==, so the match is exact and case-sensitive. It stops at
            // the first hit.
            foreach (DBTalkPost post in posts)
            {
                if (post.PostID == postID)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion Comment methods
    }
}
