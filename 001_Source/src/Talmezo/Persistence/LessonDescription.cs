using System;
using System.Linq;
using System.Xml;

namespace Talmezo.Persistence
{
    /// <summary>
    /// Represents a lightweight object that describes a lesson without its accompanying data.
    /// </summary>
    public class LessonDescription : ICloneable
    {
        //protected members:
        protected PersistedPropertiesCollection props = new PersistedPropertiesCollection("properties");


        //constructors:
        /// <summary>
        /// Creates a lessondescription.
        /// </summary>
        public LessonDescription()
        {
            // The default ID is a fresh GUID in "D" form (36 characters with hyphens), so each new
            // description gets its own key in a LessonDescriptionCollection.
            LessonID = Guid.NewGuid().ToString("D");
            Title = "New Lesson";
            Identifier = "";
            LessonType = LessonTypes.Unknown;
            Classification = "";
        }

        /// <summary>
        /// Creates a lessondescription with the specified title and identifier.
        /// </summary>
        public LessonDescription(string title, string identifier, LessonTypes lessonType)
        {
            LessonID = Guid.NewGuid().ToString("D");
            Title = title;
            Identifier = identifier;
            LessonType = lessonType;
            Classification = "";
        }

        /// <summary>
        /// Creates a lessondescription with the specified title, identifier and lessonid.
        /// </summary>
        public LessonDescription(string title, string identifier, string lessonID, LessonTypes lessonType)
        {
            // The given lessonID is stored as is, with no check, so a null or empty ID is kept.
            LessonID = lessonID;
            Title = title;
            Identifier = identifier;
            LessonType = lessonType;
            Classification = "";
        }

        /// <summary>
        /// Creates a lessondescription with the specified title, identifier, lessonid and properties.
        /// </summary>
        public LessonDescription(string title, string identifier, string lessonID, LessonTypes lessonType, string properties)
        {
            LessonID = lessonID;
            Title = title;
            Identifier = identifier;
            LessonType = lessonType;
            Classification = "";
            Properties = PersistedPropertiesCollection.FromXml(properties);
        }

        /// <summary>
        /// Creates a lessondescription with the specified title, identifier, lessonid and properties.
        /// </summary>
        public LessonDescription(string title, string identifier, string lessonID, LessonTypes lessonType, XmlElement properties)
        {
            LessonID = lessonID;
            Title = title;
            Identifier = identifier;
            LessonType = lessonType;
            Classification = "";
            Properties = PersistedPropertiesCollection.FromXml(properties);
        }

        /// <summary>
        /// Creates a lessondescription with the specified title, identifier, lessonid and properties.
        /// </summary>
        public LessonDescription(string title, string identifier, string lessonID, LessonTypes lessonType, PersistedPropertiesCollection properties)
        {
            LessonID = lessonID;
            Title = title;
            Identifier = identifier;
            LessonType = lessonType;
            Classification = "";
            Properties = properties;
        }

        //public properties:
        /// <summary>
        /// The lesson identifier.
        /// </summary>
        public virtual string LessonID { get; set; }

        /// <summary>
        /// The lesson title.
        /// </summary>
        public virtual string Title { get; set; }

        /// <summary>
        /// The lesson external identifier.
        /// </summary>
        public virtual string Identifier { get; set; }

        /// <summary>
        /// The lession type.
        /// </summary>
        public virtual LessonTypes LessonType { get; set; }

        /// <summary>
        /// The lesson classification.
        /// </summary>
        public virtual string Classification { get; set; }

        /// <summary>
        /// The lesson properties.
        /// </summary>
        public virtual PersistedPropertiesCollection Properties
        {
            get { return props; }
            set 
            {
                // A null value is replaced by an empty collection named "properties". The setter
                // therefore never leaves props null, and ToXml and Clone can use it without a
                // check.
                if (value == null) value = new PersistedPropertiesCollection("properties"); 
                props = value;
            }
        }


        //public methods:
        /// <summary>
        /// Clones the current lessondescription.
        /// </summary>
        /// <returns></returns>
        public virtual object Clone()
        {
            // This keeps the same LessonID, so the copy would replace the original if both were
            // added to one LessonDescriptionCollection.
            return Clone(LessonID);
        }

        /// <summary>
        /// Clones the current lessondescription object.
        /// </summary>
        /// <param name="lessonID">The new lessonID.</param>
        /// <returns>A copy of the current lessondescription object.</returns>
        public virtual LessonDescription Clone(string lessonID)
        {
            // A null or empty lessonID falls back to the current ID rather than generating a new
            // GUID.
            if (String.IsNullOrEmpty(lessonID)) lessonID = LessonID;
            // Properties are cloned so the copy can be edited without changing the original.
            // Classification is set afterwards because every constructor resets it to an empty
            // string.
            return new LessonDescription(Title, Identifier, lessonID, LessonType, (PersistedPropertiesCollection)Properties.Clone()) { Classification = Classification };
        }


        //static methods:
        /// <summary>
        /// Creates and returns a new lessondescription based on data from the supplied input string.
        /// </summary>
        /// <param name="value">The input string.</param>
        /// <returns>A newly initialized lesson.</returns>
        public static LessonDescription FromXml(string value)
        {
            // Null or empty input gives a default description with a fresh GUID. Malformed XML
            // still throws from LoadXml.
            if (String.IsNullOrEmpty(value)) return new LessonDescription();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(value);
            return FromXml(doc.DocumentElement);
        }

        /// <summary>
        /// Creates and returns a new lessondescription based on data from the supplied XmlElement.
        /// </summary>
        /// <param name="value">The input XmlElement.</param>
        /// <returns>A newly initialized lesson.</returns>
        public static LessonDescription FromXml(XmlElement value)
        {
            if (value == null) return new LessonDescription();
            // The name check is exact and case-sensitive, so a prefixed or differently cased
            // element is rejected.
            if (value.Name != "lessonDescription") throw new ArgumentException("Value is not a <lessonDescription> element");

            // GetAttribute returns an empty string for a missing attribute, so a missing lessonid
            // yields an empty ID, not a generated one.
            LessonDescription result = new LessonDescription(
                value.GetAttribute("title"), value.GetAttribute("identifier"), 
                value.GetAttribute("lessonid"), LessonTypes.Unknown.FromString (value.GetAttribute("lessonType")))
            {
                Classification = value.GetAttribute("classification")
            };

            // Only "ppc" child elements are read and other children are ignored. If several are
            // present, the last one wins.
            foreach (XmlNode node in value.ChildNodes)
                if (node is XmlElement)
                    if (node.Name == "ppc") result.Properties = PersistedPropertiesCollection.FromXml((XmlElement)node);

            return result;
        }

        /// <summary>
        /// Serializes the current lesson description as an xml string.
        /// </summary>
        /// <param name="preserveDocumentID">When true, the document ID will not be changed.</param>
        /// <param name="useEncodingValues">If set to true, selected data fields will be encoded.</param>
        /// <returns>The xml string representing the current lesson description.</returns>
        public virtual string ToXmlString(bool preserveDocumentID = false, bool useEncodingValues = true)
        {
            XmlDocument document = new XmlDocument();
            XmlElement result = ToXml(document, preserveDocumentID, useEncodingValues);
            // Only the element's markup is returned. The element is not added to the document, so
            // the output has no XML declaration.
            return result.OuterXml;
        }

        /// <summary>
        /// Serializes the current lesson description into a specified XmlDocument object.
        /// </summary>
        /// <param name="document">The target XmlDocument object. If null, a new document will be created.</param>
        /// <param name="preserveDocumentID">When true, the document ID will not be changed.</param>
        /// <param name="useEncodingValues">If set to true, selected data fields will be encoded.</param>
        /// <returns>The newly created XmlElement representing the current lesson description.</returns>
        public virtual XmlElement ToXml(XmlDocument document = null, bool preserveDocumentID = false, bool useEncodingValues = true)
        {
            if (document == null) document = new XmlDocument();
            // This also changes the setting on a document supplied by the caller.
            document.PreserveWhitespace = true;

            //common settings
            XmlElement result = document.CreateElement("lessonDescription");
            result.SetAttribute("lessonid", LessonID);
            result.SetAttribute("title", Title);
            // Only an empty Identifier is omitted. A missing attribute is read back as an empty
            // string, so the value survives a round trip.
            if (Identifier != "") result.SetAttribute("identifier", Identifier);
            result.SetAttribute("lessonType", LessonType.ToString ());
            // Null and empty Classification are both omitted, and both read back as an empty
            // string.
            if (!String.IsNullOrEmpty(Classification)) result.SetAttribute("classification", Classification);

            //properties
            result.AppendChild(props.ToXml (document, useEncodingValues));

            return result;
        }

    }

}
