using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Talmezo.Persistence
{
    /// <summary>
    /// Represents an object that contains all data for a lesson.
    /// </summary>
    public class Lesson : ICloneable
    {
        //protected members:
        protected PersistedPropertiesCollection props = new PersistedPropertiesCollection("properties");
        protected LessonMapCollection maps = new LessonMapCollection();
        protected StoryboardCollection storyboards = new StoryboardCollection();


        //constructors:
        /// <summary>
        /// Creates a new instance of the Lesson class.
        /// </summary>
        public Lesson()
        {
            // Every new lesson starts with random lesson and document IDs. The other constructors
            // chain here and then overwrite what they need.
            LessonID = Guid.NewGuid().ToString("D");
            Title = "New Lesson";
            Identifier = "";
            DocumentID = Guid.NewGuid().ToString("D");
            Classification = "";
            Properties = new PersistedPropertiesCollection("properties");
            Maps = new LessonMapCollection();
            Storyboards = new StoryboardCollection();
        }

        /// <summary>
        /// Creates a new instance of the Lesson class with the specified title.
        /// </summary>
        /// <param name="title">The title for the lesson.</param>
        public Lesson(string title)
            : this()
        {
            Title = title;
        }

        /// <summary>
        /// Creates a new instance of the Lesson class and optionally creates a default, empty Map.
        /// </summary>
        /// <param name="createDefaultMap">Specifies whether a default Map should be created.</param>
        public Lesson(bool createDefaultMap)
            : this()
        {
            if (createDefaultMap) Maps.Add(new LessonMap("default"));
        }

        /// <summary>
        /// Creates a new instance of the Lesson class with the specified title.
        /// And optionally creates a default, empty Map.
        /// </summary>
        /// <param name="title">The title for the lesson.</param>
        /// <param name="createDefaultMap">Specifies whether a default Map should be created.</param>
        public Lesson(string title, bool createDefaultMap)
            : this()
        {
            Title = title;
            if (createDefaultMap) Maps.Add(new LessonMap("default"));
        }

        /// <summary>
        /// Creates a new instance of the Lesson class with the specified title, identifier, lessonID, and document ID.
        /// And optionally creates a default, empty Map.
        /// </summary>
        /// <param name="title">The title for the lesson.</param>
        /// <param name="identifier">The identifier for the lesson from outside sources.</param>
        /// <param name="lessonID">The unique lesson ID.</param>
        /// <param name="documentID">The unique current revision ID.</param>
        /// <param name="createDefaultMap">Specifies whether a default Map should be created.</param>
        public Lesson(string title, string identifier, string lessonID, string documentID, bool createDefaultMap)
            : this()
        {
            // The generated IDs are replaced even by null or empty arguments; FromXml passes ""
            // for missing attributes.
            LessonID = lessonID;
            Title = title;
            Identifier = identifier;
            DocumentID = documentID;
            if (createDefaultMap) Maps.Add(new LessonMap("default"));
        }


        //public properties:
        /// <summary>
        /// Gets or sets the lesson ID.
        /// </summary>
        public virtual string LessonID { get; set; }

        /// <summary>
        /// Gets or sets the lesson title.
        /// </summary>
        public virtual string Title { get; set; }

        /// <summary>
        /// Gets or sets the lesson identifier.
        /// </summary>
        public virtual string Identifier { get; set; }

        /// <summary>
        /// Gets or sets the document ID.
        /// </summary>
        public virtual string DocumentID { get; set; }

        /// <summary>
        /// Gets or sets the lesson classification.
        /// </summary>
        public virtual string Classification { get; set; }

        /// <summary>
        /// Gets or sets the lesson properties.
        /// </summary>
        public virtual PersistedPropertiesCollection Properties
        {
            get { return props; }
            // These setters never store null, so the getters never return null.
            set { props = (value != null) ? value : new PersistedPropertiesCollection("properties"); }
        }

        /// <summary>
        /// Gets or sets the lesson maps.
        /// </summary>
        public virtual LessonMapCollection Maps
        {
            get { return maps; }
            set { maps = (value != null) ? value : new LessonMapCollection(); }
        }

        /// <summary>
        /// Gets or sets the lesson storyboards.
        /// </summary>
        public virtual StoryboardCollection Storyboards
        {
            get { return storyboards; }
            set { storyboards = (value != null) ? value : new StoryboardCollection(); }
        }


        //public methods:
        /// <summary>
        /// Converts the current lesson into a lessondescription object.
        /// </summary>
        /// <returns>The lessondescription object.</returns>
        public virtual LessonDescription ToLessonDescription()
        {
            // The properties are cloned, so editing the description leaves this lesson's
            // properties unchanged.
            return new LessonDescription(Title, Identifier, LessonID, LessonTypes.Lesson, Properties.Clone() as PersistedPropertiesCollection) { Classification = Classification };
        }

        /// <summary>
        /// Clones the current lesson object.
        /// </summary>
        /// <returns>A copy of the current lesson object.</returns>
        public virtual object Clone()
        {
            return Clone(LessonID, DocumentID, true);
        }

        /// <summary>
        /// Clones the current lesson object.
        /// </summary>
        /// <param name="lessonID">The new lesson id.</param>
        /// <param name="documentID">The new document id.</param>
        /// <param name="deep">When true, performs a recursive clone.</param>
        /// <returns>A copy of the current lesson object.  Does NOT handle storyboard ID collision on maps.</returns>
        public virtual Lesson Clone(string lessonID, string documentID, bool deep)
        {
            // A null or empty ID keeps the current one, so Clone() copies both IDs as they are.
            if (String.IsNullOrEmpty(lessonID)) lessonID = LessonID;
            if (String.IsNullOrEmpty(documentID)) documentID = DocumentID;
            // Properties are always cloned, whatever the value of deep; deep affects only maps and
            // storyboards.
            Lesson result = new Lesson(Title, Identifier, lessonID, documentID, false)
            {
                props = (PersistedPropertiesCollection)props.Clone(),
                Classification = Classification,
                Maps = Maps.Clone(deep),
                Storyboards = Storyboards.Clone(deep)
            };

            return result;
        }

        /// <summary>
        /// Creates a duplicate lesson with a randomized lessonID and documentID.
        /// </summary>
        /// <returns>A fully-cloned lesson object.</returns>
        public virtual Lesson Duplicate()
        {
            //first do the essential clone:
            Lesson clone = this.Clone(Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), true);

            //next create new SBIDs for storyboards, and keep the newly mapped one in our storage:
            Dictionary<string, string> translationTable = new Dictionary<string, string>();
            // The table maps each old SBID to its new one. Dictionary.Add throws if two
            // storyboards share an SBID.
            StoryboardCollection sbs = new StoryboardCollection();
            foreach (Storyboard sb in clone.Storyboards)
            {
                string newSBID = Guid.NewGuid().ToString("D");
                translationTable.Add(sb.SBID, newSBID);
                sb.SBID = newSBID;
                sbs.Add(sb);
            }
            clone.Storyboards = sbs;

            //now fix the location references within the storyboard and agent data
            foreach (Storyboard sb in clone.Storyboards)
            {
                // This runs only after every storyboard has its new ID, so references to
                // storyboards earlier or later in the list are all translated.
                FixupLocationProps(sb.Properties, translationTable);
                for (int j = 0; j < sb.Children.Length; j++)
                    FixupLocationProps(sb.Children[j], translationTable);
            }

            //finally repeat the process for all layouts
            for (int i = 0; i < clone.Maps.Length; i++)
                FixupMapNodes(clone.Maps[i].MapRoot, translationTable);

            return clone;
        }

        //helper function, called from above Duplicate method
        protected virtual void FixupLocationProps(PersistedPropertiesCollection ppc, Dictionary <string, string> translationTable)
        {
            //first, get an array of all props that is safe to iterate over
            string[] names = new ArrayList(ppc.PropertyNames).ToArray(typeof(string)) as string[];

            //next fixup all locationdata references to be identifiers against the new storyboards
            foreach (string name in names)
            {
                // Location data, nested property collections and child element lists are walked
                // recursively, so references at any depth are translated.
                if (ppc.GetValue(name) is LocationData)
                {
                    LocationData ldata = ppc.GetLocation(name, new LocationData("", "", ""));
                    // Endpoints missing from the table, such as empty ones or those naming
                    // storyboards outside this lesson, stay unchanged.
                    if (translationTable.ContainsKey(ldata.StartPoint))
                        ldata.StartPoint = translationTable[ldata.StartPoint];
                    if (translationTable.ContainsKey(ldata.EndPoint))
                        ldata.EndPoint = translationTable[ldata.EndPoint];
                    ppc.SetValue(name, ldata, EncodingTypes.None);
                }
                else if (ppc.GetValue(name) is PersistedPropertiesCollection)
                {
                    PersistedPropertiesCollection subProp = ppc.GetPPC(name, new PersistedPropertiesCollection("properties"));
                    FixupLocationProps(subProp, translationTable);
                }
                else if (ppc.GetValue(name) is ChildElementCollection)
                {
                    ChildElementCollection subChildren = ppc.GetCEC(name, new ChildElementCollection("children"));
                    for (int j = 0; j < subChildren.Length; j++) 
                        FixupLocationProps(subChildren[j], translationTable);
                }
            }
        }

        //helper function, called from above Duplicate method
        protected virtual void FixupMapNodes(XmlElement root, Dictionary<string, string> translationTable)
        {
            //fixup nodes in this map
            foreach (XmlNode node in root.ChildNodes)
                if (node is XmlElement)
                {
                    XmlElement element = (XmlElement)node;
                    // A missing sbid attribute reads as "" and is skipped.
                    string sbid = element.GetAttribute("sbid");
                    if (!string.IsNullOrEmpty(sbid) && translationTable.ContainsKey(sbid))
                        element.SetAttribute("sbid", translationTable[sbid]);

                    //post-order recursive call to children
                    FixupMapNodes(element, translationTable);
                }
        }

        
        //static methods:
        /// <summary>
        /// Creates and returns a new lesson based on data from the supplied input string.
        /// </summary>
        /// <param name="value">The input string.</param>
        /// <returns>A newly initialized lesson.</returns>
        public static Lesson FromXml(string value)
        {
            // Null or empty input gives a new lesson with fresh random IDs.
            if (String.IsNullOrEmpty(value)) return new Lesson();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(value);
            return FromXml(doc.DocumentElement);
        }

        /// <summary>
        /// Creates and returns a new lesson based on data from the supplied XmlElement.
        /// </summary>
        /// <param name="value">The input XmlElement.</param>
        /// <returns>A newly initialized lesson.</returns>
        public static Lesson FromXml(XmlElement value)
        {
            if (value == null) return new Lesson();
            if (value.Name != "lesson") throw new ArgumentException("Value is not a <lesson> element");

            // Missing attributes become "" here, not random IDs, because GetAttribute returns "".
            Lesson result = new Lesson(value.GetAttribute("title"), value.GetAttribute("identifier"),
                value.GetAttribute("lessonid"), value.GetAttribute("documentid"), false);
            result.Classification = value.GetAttribute("classification");

            // Unknown elements, text and comments are ignored. A missing section keeps its empty
            // default, and a repeated section keeps the last one read.
            foreach (XmlNode node in value.ChildNodes)
                if (node is XmlElement)
                {
                    switch (node.Name)
                    {
                        case "ppc":
                            result.props = PersistedPropertiesCollection.FromXml((XmlElement)node);
                            break;

                        case "maps":
                            result.Maps = LessonMapCollection.FromXml((XmlElement)node);
                            break;

                        case "storyboards":
                            result.Storyboards = StoryboardCollection.FromXml((XmlElement)node);
                            break;
                    }
                }

            return result;
        }


        /// <summary>
        /// Serializes the current lesson as an xml string.
        /// </summary>
        /// <param name="preserveDocumentID">When true, the document ID will not be changed.</param>
        /// <param name="useEncodingValues">If set to true, selected data fields will be encoded.</param>
        /// <returns>The xml string representing the current lesson.</returns>
        public virtual string ToXmlString(bool preserveDocumentID = false, bool useEncodingValues = true)
        {
            XmlDocument document = new XmlDocument();
            XmlElement result = ToXml(document, preserveDocumentID, useEncodingValues);
            return result.OuterXml;
        }

        /// <summary>
        /// Serializes the current lesson into a specified XmlDocument object.
        /// </summary>
        /// <param name="document">The target XmlDocument object. If null, a new document will be created.</param>
        /// <param name="preserveDocumentID">When true, the document ID will not be changed.</param>
        /// <param name="useEncodingValues">If set to true, selected data fields will be encoded.</param>
        /// <returns>The newly created XmlElement representing the current lesson.</returns>
        public virtual XmlElement ToXml(XmlDocument document = null, bool preserveDocumentID = false, bool useEncodingValues = true)
        {
            if (document == null) document = new XmlDocument();
            document.PreserveWhitespace = true;

            //common settings
            XmlElement result = document.CreateElement("lesson");
            result.SetAttribute("lessonid", LessonID);
            result.SetAttribute("title", Title);
            if (!String.IsNullOrEmpty(Identifier)) result.SetAttribute("identifier", Identifier);
            // By default every save stamps a new random documentid, and the DocumentID property is
            // not updated to match it.
            if (!preserveDocumentID) result.SetAttribute("documentid", Guid.NewGuid().ToString("D"));
            else if (!String.IsNullOrEmpty(DocumentID)) result.SetAttribute("documentid", DocumentID);
            bool hasClassification = !String.IsNullOrEmpty(Classification);
            // The same comment is placed before the properties and after the storyboards,
            // bracketing the lesson body.
            string separator = String.Format (" ************ {0} ************ ", Classification);
            if (hasClassification)
            {
                result.SetAttribute("classification", Classification);
                result.AppendChild(document.CreateComment(separator));
            }

            //properties
            result.AppendChild(props.ToXml (document, useEncodingValues));

            //maps and storyboards
            result.AppendChild(Maps.ToXml (document));
            // The order here is for writing only; FromXml finds sections by name, so reading does
            // not depend on it.
            result.AppendChild(Storyboards.ToXml(document, useEncodingValues));

            if (hasClassification) result.AppendChild(document.CreateComment(separator));

            return result;
        }

    }

}
