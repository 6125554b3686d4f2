using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Talmezo.Persistence
{
    /// <summary>
    /// The maps of a lesson, in order.
    /// </summary>
    public class LessonMapCollection : IEnumerable
    {
        /// <summary>
        /// Insertion order is kept, and names stay unique because Add removes any map of the same
        /// name before appending.
        /// </summary>
        protected List<LessonMap> maps = new List<LessonMap>();

        #region "Public Properties"

        public virtual int Length
        {
            get { return maps.Count; }
        }

        public virtual LessonMap this[int index]
        {
            get { return maps[index]; }
        }

        /// <summary>
        /// The map named "default", or null if there is none
        /// </summary>
        public virtual LessonMap DefaultMap
        {
            // The match is ordinal and case-sensitive, so a map named "Default" is not found.
            get { return maps.Find(map => map.Name == "default"); }
        }

        #endregion

        /// <summary>
        /// adds the map, replacing a map of the same name
        /// </summary>
        public virtual void Add(LessonMap map)
        {
            // A null map is ignored rather than rejected.
            if (map == null) return;

            // Removing first means a replacing map goes to the end, not to the old slot. For
            // example, maps a, b, c followed by Add(new a) gives b, c, a.
            Remove(map.Name);
            maps.Add(map);
        }

        public virtual void Remove(string name)
        {
            maps.RemoveAll(map => map.Name == name);
        }

        public virtual IEnumerator GetEnumerator()
        {
            return maps.GetEnumerator();
        }

        /// <summary>
        /// returns a new collection with clones of the maps if deep is true or the same maps if deep is false
        /// </summary>
        public virtual LessonMapCollection Clone(bool deep)
        {
            LessonMapCollection clone = new LessonMapCollection();
            // Each map goes through Add, so names stay unique. With deep false, both collections
            // share the same map instances.
            foreach (LessonMap map in maps)
                clone.Add(deep ? (LessonMap)map.Clone() : map);
            return clone;
        }

        /// <summary>
        /// returns a new collection from a <maps> element
        /// </summary>
        public static LessonMapCollection FromXml(XmlElement value)
        {
            if (value == null)
                return new LessonMapCollection();

            // The element name check is case-sensitive.
            if (value.Name != "maps")
                throw new ArgumentException("Value is not a <maps> element");

            LessonMapCollection collection = new LessonMapCollection();
            foreach (XmlNode node in value.ChildNodes)
            {
                // Text, comments and other element names are skipped. A later map with a repeated
                // name replaces the earlier one and takes the later position.
                if ((node is XmlElement) && (node.Name == "map"))
                    collection.Add(LessonMap.FromXml((XmlElement)node));
            }
            return collection;
        }

        /// <summary>
        /// returns the collection as a <maps> element
        /// </summary>
        public virtual XmlElement ToXml(XmlDocument document)
        {
            XmlElement value = document.CreateElement("maps");
            foreach (LessonMap map in maps)
                value.AppendChild(map.ToXml(document));
            return value;
        }
    }
}
