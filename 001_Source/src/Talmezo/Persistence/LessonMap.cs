using System;
using System.Collections.Generic;
using System.Xml;

namespace Talmezo.Persistence
{
    /// <summary>
    /// A named tree of storyboard nodes; each node element carries the sbid of its storyboard.
    /// </summary>
    public class LessonMap : ICloneable
    {
        public LessonMap(string name = "default")
        {
            // MapRoot is made the document element of its own document so that Append and FromXml
            // can use its OwnerDocument to create and import nodes.
            XmlDocument document = new XmlDocument();
            MapRoot = document.CreateElement("map");
            document.AppendChild(MapRoot);
            Name = name;
        }

        #region "Public Properties"

        /// <summary>
        /// Name of the map
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// The root element of the map; its descendants are the storyboard nodes
        /// </summary>
        public virtual XmlElement MapRoot { get; protected set; }

        /// <summary>
        /// returns the number of storyboard nodes on the map
        /// </summary>
        public virtual int Length
        {
            // This counts every descendant that carries an sbid, at any depth and including
            // duplicates, so it can exceed the length returned by ToArray.
            get { return Nodes().Count; }
        }

        #endregion

        /// <summary>
        /// appends a node for the storyboard at the top level of the map
        /// </summary>
        public virtual void Append(Storyboard sb)
        {
            if (sb == null) return;

            XmlElement node = MapRoot.OwnerDocument.CreateElement("node");
            node.SetAttribute("sbid", sb.SBID);
            MapRoot.AppendChild(node);
        }

        public virtual bool Contains(Storyboard sb)
        {
            return (sb != null) && Contains(sb.SBID);
        }

        public virtual bool Contains(string sbid)
        {
            if (String.IsNullOrEmpty(sbid)) return false;

            // A null or empty sbid is never on the map. Nested nodes count as members.
            return Nodes().Exists(node => node.GetAttribute("sbid") == sbid);
        }

        /// <summary>
        /// returns the storyboards of the collection that are on the map, in map order
        /// </summary>
        public virtual Storyboard[] ToArray(StoryboardCollection storyboards)
        {
            List<Storyboard> result = new List<Storyboard>();
            foreach (XmlElement node in Nodes())
            {
                // Nodes that yield no storyboard are skipped. A storyboard referenced by several
                // nodes appears once, at its first position.
                Storyboard sb = storyboards[node.GetAttribute("sbid")];
                if (sb != null && !result.Contains(sb))
                    result.Add(sb);
            }
            return result.ToArray();
        }

        /// <summary>
        /// returns the storyboard nodes of the map in document order
        /// </summary>
        protected virtual List<XmlElement> Nodes()
        {
            List<XmlElement> nodes = new List<XmlElement>();
            // This matches any descendant element with an sbid attribute, not only <node>
            // elements, in document order.
            foreach (XmlNode node in MapRoot.SelectNodes(".//*[@sbid]"))
                nodes.Add((XmlElement)node);
            return nodes;
        }

        public virtual object Clone()
        {
            // Importing gives the clone its own document, so the two maps share no nodes. Name is
            // reassigned because FromXml reads the name attribute, which is not where Name is
            // stored.
            LessonMap clone = FromXml(MapRoot);
            clone.Name = Name;
            return clone;
        }

        /// <summary>
        /// returns a new map from a <map> element
        /// </summary>
        public static LessonMap FromXml(XmlElement value)
        {
            // A missing name attribute yields an empty name, not "default". Only element children
            // are copied, and attributes of the value element other than name are dropped.
            LessonMap map = new LessonMap(value.GetAttribute("name"));
            foreach (XmlNode node in value.ChildNodes)
            {
                if (node is XmlElement)
                    map.MapRoot.AppendChild(map.MapRoot.OwnerDocument.ImportNode(node, true));
            }
            return map;
        }

        /// <summary>
        /// returns the map as a <map> element of the given document
        /// </summary>
        public virtual XmlElement ToXml(XmlDocument document)
        {
            // The name is set on the imported copy only, and the copy is not appended to the
            // document.
            XmlElement value = (XmlElement)document.ImportNode(MapRoot, true);
            value.SetAttribute("name", Name);
            return value;
        }
    }
}
