/*
 * Holds one talk configuration record, keyed by ConfigurationID, and saves edits through Update,
 * which passes the whole object to the database's Talk.SaveConfiguration.
 */
using System;

namespace Talmezo.DB
{
    public class DBTalkConfiguration
    {
        public ContentDatabase Database { get; protected set; }
        
        public string ConfigurationID { get; protected set; }
        public string ConfigurationData { get; set; }

        public DateTime LastModified { get; internal set; }
        public string Revision { get; internal set; }


        public DBTalkConfiguration()
        {
        }

        /// <summary>
        /// Only this constructor or a subclass can set Database and ConfigurationID, because their
        /// setters are protected. Without a database, Update skips saving.
        /// </summary>
        public DBTalkConfiguration(ContentDatabase database,
            string configurationID, string configurationData,
            DateTime lastModified, string revision)
        {
            this.Database = database;
            
            this.ConfigurationID = configurationID;
            this.ConfigurationData = configurationData;

            this.LastModified = lastModified;
            this.Revision = revision;
        }

        public void Update()
        {
            if (this.Database != null)
            {
                this.Database.Talk.SaveConfiguration(this);
            }
        }


    }

}
