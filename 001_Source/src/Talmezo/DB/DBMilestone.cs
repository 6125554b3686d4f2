/*
 * Holds one row of the talmezoMilestones table without its lesson data: the identifiers, who saved
 * it and when, and the milestone properties both as raw XML and parsed. The lesson data is fetched
 * on demand through the database's milestone accessor.
 */
using System;
using System.Data.OleDb;
using System.Xml.Serialization;
using Talmezo.Persistence;

namespace Talmezo.DB
{
	public class DBMilestone
	{
        #region Properties
        public ContentDatabase Database { get; protected set; }

        public string MilestoneID { get; protected set; }
        public string LessonID { get; protected set; }
        public string SavedBy { get; protected set; }
        public DateTime SavedDate { get; protected set; }
        public string PropertiesXML { get; protected set; }
        public PersistedPropertiesCollection Properties { get; protected set; }
        #endregion

        #region Constructors
        internal protected DBMilestone(ContentDatabase database, string milestoneID, string lessonID, string savedBy, DateTime savedDate, string propertiesXML)
        {
            this.Database = database;
            this.MilestoneID = milestoneID;
            this.LessonID = lessonID;
            this.SavedBy = savedBy;
            this.SavedDate = savedDate;
            this.PropertiesXML = propertiesXML;

            // Any parse failure leaves Properties null while PropertiesXML keeps the raw text, so
            // code that reads Properties must check for null.
            try
            {
                this.Properties = PersistedPropertiesCollection.FromXml(propertiesXML);
            }
            catch
            {
                this.Properties = null;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Runs a fresh query on every call; the result is not cached on this object.
        /// </summary>
        public string GetDataXML()
        {
            return this.Database.Milestones.GetDataXML(this.MilestoneID);
        }
        #endregion
	}
}
