using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Talmezo.Persistence
{
    /// <summary>
    /// Represents a collection of lessondescription objects.
    /// </summary>
    public class LessonDescriptionCollection : IEnumerable, ICloneable
    {
        //protected members:
        protected Dictionary<string, LessonDescription> descriptions = new Dictionary<string, LessonDescription>();

        //constructors:
        /// <summary>
        /// Creates a new, empty lessondescriptioncollection.
        /// </summary>
        public LessonDescriptionCollection()
        {
        }


        //public methods:
        /// <summary>
        /// Adds a specified lessondescription to the lessondescriptioncollection.
        /// </summary>
        public virtual void Add(LessonDescription description)
        {
            // A null description is ignored rather than throwing.
            if (description == null) return;
            // Entries are keyed by LessonID, so a description with an existing ID replaces the
            // stored one and the last added wins. Without the removal, Dictionary.Add would throw
            // on the duplicate key. A null LessonID throws ArgumentNullException from the
            // dictionary.
            if (Contains(description)) Remove(description);
            descriptions.Add(description.LessonID, description);
        }

        /// <summary>
        /// Removes a specified lessondescription from the lessondescriptioncollection.
        /// </summary>
        public virtual void Remove(LessonDescription description)
        {
            if (description != null) Remove(description.LessonID);
        }

        /// <summary>
        /// Removes a lessondescription with the specified lessonid from the lessondescriptioncollection.
        /// </summary>
        /// <param name="lessonID">Target lesson ID.</param>
        public virtual void Remove(string lessonID)
        {
            // Removing an unknown ID does nothing.
            if (Contains(lessonID)) descriptions.Remove(lessonID);
        }

        /// <summary>
        /// Clears the lessondescriptioncollection.
        /// </summary>
        public virtual void Clear()
        {
            descriptions.Clear();
        }

        /// <summary>
        /// Gets the count of lessondescription objects in the current lessondescriptioncollection.
        /// </summary>
        public virtual int Length
        {
            get { return descriptions.Count; }
        }

        /// <summary>
        /// Checks whether the current lessondescriptioncollection has a lessondescription with the specified value.
        /// </summary>
        /// <param name="description">Target description object.</param>
        /// <returns>True if the item is in the collection, otherwise false.</returns>
        public virtual bool Contains(LessonDescription description)
        {
            return ((description != null) && descriptions.ContainsKey(description.LessonID));
        }

        /// <summary>
        /// Checks whether the current lessondescriptioncollection has a lessondescription with the specified lessonid.
        /// </summary>
        /// <param name="lessonID">Target lesson ID.</param>
        /// <returns>True if the item is in the collection, otherwise false.</returns>
        public virtual bool Contains(string lessonID)
        {
            // A null lessonID throws ArgumentNullException from the dictionary.
            return descriptions.ContainsKey(lessonID);
        }
        
        /// <summary>
        /// Gets a lessondescription based on its lessonid.
        /// </summary>
        /// <param name="lessonID">Target lesson ID.</param>
        public virtual LessonDescription this[string lessonID]
        {
            get
            {
                // An unknown ID returns null instead of throwing KeyNotFoundException.
                if (Contains(lessonID)) return descriptions[lessonID];
                return null;
            }
        }

        /// <summary>
        /// Gets an enumerator.
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerator GetEnumerator()
        {
            // This enumerates the dictionary values, whose order is not guaranteed to follow
            // insertion. Adding or removing entries during enumeration throws
            // InvalidOperationException.
            return descriptions.Values.GetEnumerator();
        }

        /// <summary>
        /// Clones the lessondescriptioncollection.
        /// </summary>
        /// <returns></returns>
        public virtual object Clone()
        {
            // The parameterless clone is deep.
            return Clone(true);
        }

        /// <summary>
        /// Creates a clone of the current lessondescriptioncollection.
        /// </summary>
        /// <param name="deep">When true, the attached lessondescription objects will also be cloned.</param>
        /// <returns>A copy of the current lessondescriptioncollection.</returns>
        public virtual LessonDescriptionCollection Clone(bool deep)
        {
            LessonDescriptionCollection result = new LessonDescriptionCollection();
            // A deep clone keeps each LessonID, so its keys match the original's. A shallow clone
            // shares the same description objects, so edits show in both collections.
            foreach (LessonDescription lesson in this)
                if (deep) result.Add(lesson.Clone(lesson.LessonID));
                else result.Add(lesson);

            return result;
        }

        /// <summary>
        /// Converts the current collection into an array of lessondescriptions, optionally based on the data and order in a supplied course map.
        /// </summary>
        /// <param name="map">A supplied course map, defining a custom order for the lessons.</param>
        /// <param name="includeAll">If set to false, only include lessons that are members of the supplied course map.</param>
        /// <returns>The newly created array of lessondescriptions.</returns>
        public virtual LessonDescription[] ToArray(CourseMap map = null, bool includeAll = true)
        {
            List<LessonDescription> results = new List<LessonDescription>();
            // An empty collection returns null rather than an empty array, with or without a map,
            // so callers must check for null.
            if (this.Length == 0) return null;
            
            if (map == null)
            {
                //unordered, just dump 'em into a list
                foreach (LessonDescription lesson in this)
                    results.Add(lesson);
                return results.ToArray();
            }
            else
            {
                LessonDescription[] temp = map.ToArray(this);
                // When includeAll is false, the map's array is returned as is and lessons the map
                // does not contain are dropped.
                if (includeAll)
                {
                    // The lessons from map.ToArray come first, in that order, followed by every
                    // lesson for which map.Contains is false, in enumeration order. For example,
                    // lessons A, B and C with a map that yields C, A and does not contain B give
                    // C, A, B.
                    results.AddRange(temp);
                    //this next bit looks inefficient, but it's the easiest way
                    //that still keeps the lessondescriptions within the array object
                    foreach (LessonDescription lesson in this)
                        if (!map.Contains(lesson.LessonID))
                            results.Add(lesson);
                    return results.ToArray();
                }
                else return temp;
            }
        }

        /// <summary>
        /// Converts the current collection into an array of lessonIDs, optionally based on the data and order in a supplied course map.
        /// </summary>
        /// <param name="map">A supplied course map, defining a custom order for the lessons.</param>
        /// <param name="includeAll">If set to false, only include lessons that are members of the supplied course map.</param>
        /// <returns>The newly created array of lesson IDs.</returns>
        public virtual string[] ToLessonIDArray(CourseMap map = null, bool includeAll = true)
        {

            LessonDescription[] descriptions = ToArray(map, includeAll);
            List<string> results = new List<string>();
            // ToArray returns null for an empty collection; this turns it into an empty array, so
            // the method never returns null.
            if (descriptions == null) return results.ToArray();
            foreach (LessonDescription desc in descriptions) results.Add(desc.LessonID);

            return results.ToArray();
        }

        
        //static methods:
        /// <summary>
        /// Creates and returns a new lessondescription collection based on data from the supplied input string.
        /// </summary>
        /// <param name="value">The input string.</param>
        /// <returns>A newly initialized lessondescription collection.</returns>
        public static LessonDescriptionCollection FromXml(string value)
        {
            // Null or empty input gives an empty collection. Malformed XML throws from LoadXml.
            if (String.IsNullOrEmpty(value)) return new LessonDescriptionCollection();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(value);
            return FromXml(doc.DocumentElement);
        }

        /// <summary>
        /// Creates and returns a new lessondescription collection based on data from the supplied XmlElement.
        /// </summary>
        /// <param name="value">The input XmlElement.</param>
        /// <returns>A newly initialized lessondescription collection.</returns>
        public static LessonDescriptionCollection FromXml(XmlElement value)
        {
            if (value == null) return new LessonDescriptionCollection();
            // The name check is exact and case-sensitive.
            if (value.Name != "lessonDescriptions") throw new ArgumentException("Value is not a <lessonDescriptions> element");

            LessonDescriptionCollection result = new LessonDescriptionCollection();
            // Only lessonDescription child elements are read. An entry with a repeated lessonid
            // replaces the earlier one. Entries without a lessonid all share the empty-string key,
            // so only the last of them is kept.
            foreach (XmlNode node in value.ChildNodes)
                if (node is XmlElement)
                    if (node.Name == "lessonDescription") result.Add(LessonDescription.FromXml((XmlElement)node));

            return result;
        }

        /// <summary>
        /// Serializes the current lesson description collection as an xml string.
        /// </summary>
        /// <param name="useEncodingValues">If set to true, selected data fields will be encoded.</param>
        /// <returns>The xml string representing the current lesson description collection.</returns>
        public virtual string ToXmlString(bool useEncodingValues = true)
        {
            XmlDocument document = new XmlDocument();
            XmlElement result = ToXml(document, useEncodingValues);
            return result.OuterXml;
        }

        /// <summary>
        /// Serializes the current lesson description collection into a specified XmlDocument object.
        /// </summary>
        /// <param name="document">The target XmlDocument object. If null, a new document will be created.</param>
        /// <param name="useEncodingValues">If set to true, selected data fields will be encoded.</param>
        /// <returns>The newly created XmlElement representing the current lesson description collection.</returns>
        public virtual XmlElement ToXml(XmlDocument document = null, bool useEncodingValues = true)
        {
            if (document == null) document = new XmlDocument();
            // This also changes the setting on a document supplied by the caller. Children are
            // written in dictionary enumeration order, not in any map order.
            document.PreserveWhitespace = true;

            //common settings
            XmlElement result = document.CreateElement("lessonDescriptions");

            //lesson descriptions
            foreach (LessonDescription lesson in descriptions.Values)
                result.AppendChild(lesson.ToXml(document, false, useEncodingValues));

            return result;
        }


    }
}
