using System;
using System.Xml;

namespace Talmezo.Persistence
{
    /// <summary>
    /// A course: its lesson tree, the descriptions of its lessons and its project properties.
    /// </summary>
    public class CourseDescription
    {
        /// <summary>
        /// Classification starts as "", so ToXml omits the attribute. The map takes the course
        /// title as its name, and ProjectProperties stays null until set.
        /// </summary>
        public CourseDescription(string title, string identifier)
        {
            Title = title;
            Identifier = identifier;
            Classification = "";
            Map = new CourseMap(title);
            LessonDescriptions = new LessonDescriptionCollection();
        }

        #region "Public Properties"

        public virtual string Title { get; set; }
        public virtual string Identifier { get; set; }
        public virtual string Classification { get; set; }
        public virtual CourseMap Map { get; set; }
        public virtual LessonDescriptionCollection LessonDescriptions { get; set; }

        /// <summary>
        /// The project properties, or null when they were not loaded
        /// </summary>
        public virtual PersistedPropertiesCollection ProjectProperties { get; set; }

        #endregion

        /// <summary>
        /// returns the course as a <course> element holding its map, its lesson descriptions in map order and its project properties
        /// </summary>
        public virtual XmlElement ToXml(XmlDocument document = null)
        {
            if (document == null) document = new XmlDocument();
            document.PreserveWhitespace = true;

            XmlElement value = document.CreateElement("course");
            value.SetAttribute("title", Title);
            value.SetAttribute("identifier", Identifier);
            if (!String.IsNullOrEmpty(Classification)) value.SetAttribute("classification", Classification);

            value.AppendChild(Map.ToXml(document));

            XmlElement descriptions = document.CreateElement("lessonDescriptions");
            // The order of the descriptions comes from the map. When ToArray returns null, an
            // empty <lessonDescriptions> element is still written.
            LessonDescription[] ordered = LessonDescriptions.ToArray(Map);
            if (ordered != null)
            {
                foreach (LessonDescription description in ordered)
                    descriptions.AppendChild(description.ToXml(document, true));
            }
            value.AppendChild(descriptions);

            // Properties that were never loaded produce no element, rather than an empty one.
            if (ProjectProperties != null) value.AppendChild(ProjectProperties.ToXml(document));

            return value;
        }
    }
}
