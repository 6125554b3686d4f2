/*
 * Keeps a lesson tree in two dictionaries. parents maps each lesson to its parent id, and children
 * maps each lesson, plus the root "", to its ordered list of children. AppendChild is the only way
 * in and updates both, so every lesson has an entry in each. The navigation methods walk these
 * maps and return "" when there is no lesson, and ToArray and ToXml both follow the same
 * depth-first order.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Talmezo.Persistence
{
    /// <summary>
    /// The lesson tree of a course; "" is the parent of the top-level lessons.
    /// </summary>
    public class CourseMap
    {
        protected Dictionary<string, string> parents = new Dictionary<string, string>();
        /// <summary>
        /// The root "" has a child list but no parents entry, and reaching it is what ends the
        /// upward walks below.
        /// </summary>
        protected Dictionary<string, List<string>> children = new Dictionary<string, List<string>>() { { "", new List<string>() } };

        public CourseMap(string name)
        {
            Name = name;
        }

        public virtual string Name { get; set; }

        /// <summary>
        /// appends the lesson as the last child of parentID ("" or an unknown parent: the top level)
        /// </summary>
        public virtual void AppendChild(string parentID, string lessonID)
        {
            // Empty ids and lessons already on the map are ignored, so a lesson keeps its first
            // position.
            if (String.IsNullOrEmpty(lessonID) || Contains(lessonID)) return;

            // A null or unknown parent means the top level, so a parent must be appended before
            // its children for them to nest under it.
            if (parentID == null || !children.ContainsKey(parentID)) parentID = "";
            parents.Add(lessonID, parentID);
            children[parentID].Add(lessonID);
            children.Add(lessonID, new List<string>());
        }

        public virtual bool Contains(string lessonID)
        {
            // Looks only in parents, so "" is never contained.
            return !String.IsNullOrEmpty(lessonID) && parents.ContainsKey(lessonID);
        }

        public virtual bool Contains(LessonDescription description)
        {
            return (description != null) && Contains(description.LessonID);
        }

        public virtual string ParentOf(string lessonID)
        {
            return Contains(lessonID) ? parents[lessonID] : "";
        }

        public virtual int IndentLevelOf(string lessonID)
        {
            if (!Contains(lessonID)) return -1;

            int level = 0;
            // Counts steps up to the root: a top-level lesson is 0, and for B under A under the
            // root, p starts at A (level 1) and then becomes "", giving 1.
            for (string p = parents[lessonID]; p != ""; p = parents[p]) level++;
            return level;
        }

        public virtual int SortPositionOf(string lessonID)
        {
            return Contains(lessonID) ? children[parents[lessonID]].IndexOf(lessonID) : -1;
        }

        public virtual string FirstLessonID()
        {
            // Returns "" when the map is empty.
            return Child("", 0);
        }

        /// <summary>
        /// returns the lesson after lessonID in depth-first order, or "" after the last one
        /// </summary>
        public virtual string NextLinearOf(string lessonID)
        {
            if (!Contains(lessonID)) return "";
            // A lesson with children steps into its first child; otherwise the loop climbs. For
            // the tree A(B, C), D, the next of C finds no sibling after C, moves up to A and
            // returns D.
            if (children[lessonID].Count > 0) return children[lessonID][0];

            for (string id = lessonID; id != ""; id = parents[id])
            {
                string next = Sibling(id, 1);
                if (next != "") return next;
            }
            return "";
        }

        /// <summary>
        /// returns the lesson before lessonID in depth-first order, or "" before the first one
        /// </summary>
        public virtual string PreviousLinearOf(string lessonID)
        {
            if (!Contains(lessonID)) return "";

            string previous = Sibling(lessonID, -1);
            // The first child of a parent steps back to that parent, or to "" for the first
            // top-level lesson. Otherwise it goes to the last descendant of the previous sibling,
            // so in A(B, C), D the previous of D is C.
            return (previous == "") ? parents[lessonID] : LastDescendantOf(previous);
        }

        /// <summary>
        /// returns the lesson at a RelativeLocations position from lessonID, or "" if there is none
        /// </summary>
        public virtual string RelativeOf(string lessonID, string relativeLocation)
        {
            if (!Contains(lessonID)) return "";

            string parentID = parents[lessonID];
            switch (relativeLocation)
            {
                case RelativeLocations.Current: return lessonID;
                case RelativeLocations.Parent: return parentID;
                case RelativeLocations.TopAncestor:
                    string top = lessonID;
                    while (parents[top] != "") top = parents[top];
                    return top;
                case RelativeLocations.FirstChild: return Child(lessonID, 0);
                // With no children, Count - 1 is -1, which Child turns into "".
                case RelativeLocations.LastChild: return Child(lessonID, children[lessonID].Count - 1);
                case RelativeLocations.FirstSibling: return Child(parentID, 0);
                case RelativeLocations.LastSibling: return Child(parentID, children[parentID].Count - 1);
                case RelativeLocations.NextSibling: return Sibling(lessonID, 1);
                case RelativeLocations.PreviousSibling: return Sibling(lessonID, -1);
                case RelativeLocations.NextLinear: return NextLinearOf(lessonID);
                case RelativeLocations.PreviousLinear: return PreviousLinearOf(lessonID);
                case RelativeLocations.LastDescendant: return LastDescendantOf(lessonID);
            }
            // Any other relativeLocation value gives "".
            return "";
        }

        /// <summary>
        /// returns the descriptions of the collection that are on the map, in map order
        /// </summary>
        public virtual LessonDescription[] ToArray(LessonDescriptionCollection descriptions)
        {
            List<LessonDescription> result = new List<LessonDescription>();
            // Walks the map in NextLinearOf order, skipping map lessons that have no description
            // and leaving out descriptions not on the map.
            for (string id = FirstLessonID(); id != ""; id = NextLinearOf(id))
            {
                if (descriptions.Contains(id)) result.Add(descriptions[id]);
            }
            return result.ToArray();
        }

        /// <summary>
        /// returns the map as nested <lesson lessonid> elements under a <courseMap> element
        /// </summary>
        public virtual XmlElement ToXml(XmlDocument document)
        {
            XmlElement value = document.CreateElement("courseMap");
            value.SetAttribute("name", Name);
            AppendChildElements(value, "");
            return value;
        }

        protected virtual void AppendChildElements(XmlElement parent, string parentID)
        {
            // Recurses depth-first, so the nesting of elements mirrors the tree.
            foreach (string id in children[parentID])
            {
                XmlElement element = parent.OwnerDocument.CreateElement("lesson");
                element.SetAttribute("lessonid", id);
                parent.AppendChild(element);
                AppendChildElements(element, id);
            }
        }

        protected virtual string Child(string parentID, int index)
        {
            List<string> list = children[parentID];
            // Out-of-range indexes, including -1, give "" instead of throwing.
            return (index >= 0 && index < list.Count) ? list[index] : "";
        }

        protected virtual string Sibling(string lessonID, int offset)
        {
            // An offset past either end falls out of range and gives "".
            return Child(parents[lessonID], SortPositionOf(lessonID) + offset);
        }

        /// <summary>
        /// Follows last children down to a lesson with no children, which may be the lesson itself.
        /// </summary>
        protected virtual string LastDescendantOf(string lessonID)
        {
            while (children[lessonID].Count > 0) lessonID = children[lessonID][children[lessonID].Count - 1];
            return lessonID;
        }
    }
}
