using System;
using System.IO;

namespace Talmezo.DB
{
    /// <summary>
    /// A content database held in an Access (.mdb) file; its user has Administrator rights on it.
    /// </summary>
    public class MDBContentDatabase : ContentDatabase
    {
        public string Filename { get; protected set; }
        public string DirectoryName { get { return Path.GetDirectoryName(Filename); } }
        public override DatabaseTypes DatabaseType { get { return DatabaseTypes.Mdb; } }

        /// <summary>
        /// Rights are always Administrator whatever the current user, and the filename is also
        /// passed to the base as the data source.
        /// </summary>
        public MDBContentDatabase(string filename, string currentUser = "", string currentMachine = "")
            : base(Support.GetMDBConnectionString(filename), Support.GetMDBTitle(filename), filename, currentUser, currentMachine, DatabaseAccessRights.Administrator)
        {
            Filename = filename;
        }
    }
}
