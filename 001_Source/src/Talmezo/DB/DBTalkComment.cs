/*
 * Holds one talk comment's fields and writes them back through the database it was built with when
 * Update is called. An instance made with the parameterless constructor has no database, so its
 * Update does nothing.
 */
using System;

namespace Talmezo.DB
{
    public class DBTalkComment
    {
        public ContentDatabase Database { get; protected set; }

        public string CommentID { get; protected set; }

        public string PostID { get; set; }

        public string CommentData { get; set; }

        /// <summary>
        /// LastModified and Revision can be set only inside this assembly, so callers outside it
        /// can read them but not change them.
        /// </summary>
        public DateTime LastModified { get; internal set; }
        public string Revision { get; internal set; }


        public DBTalkComment()
        {
        }

        public DBTalkComment(ContentDatabase database,
            string commentID,
            string postID,
            string commentData,
            DateTime lastModified, string revision)
        {
            this.Database = database;
            
            this.CommentID = commentID;

            this.PostID = postID;
            this.CommentData = commentData;

            this.LastModified = lastModified;
            this.Revision = revision;
        }

        public void Update()
        {
            if (this.Database != null)
            {
                this.Database.Talk.SaveComment(this);
            }
        }


    }

}
