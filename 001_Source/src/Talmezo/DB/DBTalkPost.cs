/*
 * Holds one talk post: its application, lesson and SBID links, its data and an integer status.
 * Update saves edits by passing the whole object to the database's Talk.SavePost.
 */
using System;

namespace Talmezo.DB
{
    public class DBTalkPost
    {
        public ContentDatabase Database { get; protected set; }

        /// <summary>
        /// PostID has a protected setter, so after construction only a subclass can change it.
        /// </summary>
        public string PostID { get; protected set; }

        public string ApplicationID { get; set; }
        public string LessonID { get; set; }
        public string SBID { get; set; }

        public string PostData { get; set; }

        public int Status { get; set; }

        public DateTime LastModified { get; internal set; }
        public string Revision { get; internal set; }


        public DBTalkPost()
        {
        }

        public DBTalkPost(ContentDatabase database,
            string postID,
            string applicationID,
            string lessonID,
            string sbid,
            string postData,
            int status,
            DateTime lastModified, string revision)
        {
            this.Database = database;
            
            this.PostID = postID;

            this.ApplicationID = applicationID;
            this.LessonID = lessonID;
            this.SBID = sbid;

            this.PostData = postData;
            this.Status = status;

            this.LastModified = lastModified;
            this.Revision = revision;
        }

        public void Update()
        {
            // A post made with the parameterless constructor has no Database, so Update returns
            // without saving and reports nothing.
            if (this.Database != null)
            {
                this.Database.Talk.SavePost(this);
            }
        }


    }

}
