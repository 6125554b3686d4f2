using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Talmezo.Persistence
{
    /// <summary>
    /// A named list of ChildElement items; Name is written as the "name" attribute of the
    /// &lt;cec&gt; element and read back from it.
    /// </summary>
    public class ChildElementCollection : List<ChildElement>, ICloneable
    {
        public ChildElementCollection(string name = "children")
        {
            Name  = name ;
        }

        #region "Public Properties"

        /// <summary>
        /// Name of the ChildElementCollection collection
        /// </summary>
        public virtual String Name { get; set; }

        /// <summary>
        /// returns the length of the collection
        /// </summary>
        public virtual int Length
        {
            get { return this.Count; }
        }

        #endregion

        #region "Navigation"

        /// <summary>
        /// moves the element to the previous element
        /// </summary>
        public virtual void MovePrevious(ChildElement ce)
        {
            // The first element stays at index 0. An element that is not in the list yields index
            // 0 here, and MoveTo then throws ArgumentException.
            MoveTo(ce, Math.Max(IndexOf(ce) - 1, 0));

        }

        /// <summary>
        /// moves the element to the next element
        /// </summary>
        public virtual void MoveNext(ChildElement ce)
        {
            // The last element stays where it is. For a non-member, MoveTo throws before the
            // target index matters.
            MoveTo(ce, Math.Min(IndexOf(ce) + 1, Length - 1));
        }

        /// <summary>
        /// moves the element to the first element
        /// </summary>
        public virtual void MoveFirst(ChildElement ce)
        {
            MoveTo(ce, 0);

        }

        /// <summary>
        /// moves the element to the last element
        /// </summary>
        public virtual void MoveLast(ChildElement ce)
        {
            MoveTo(ce, Length - 1);
        }

        /// <summary>
        /// moves the element to the destination index by using a series of swaps
        /// </summary>
        public virtual void MoveTo(ChildElement ce, int destinationIndex)
        {
            // A null element is ignored silently. This check comes before the membership test, so
            // null never throws.
            if (ce == null)
                return;

            if (this.IndexOf(ce) == -1)
                throw new ArgumentException("Element is not a member of this collection.");

            if (destinationIndex < 0)
                throw new ArgumentOutOfRangeException("DestinationIndex cannot be < 0");
            
            if (destinationIndex >= Length)
                throw new ArgumentOutOfRangeException("DestinationIndex cannot be >= length");

            // Each pass moves the element one step and shifts the elements in between by one. For
            // example, [A,B,C,D] with MoveTo(D,1) gives [A,B,D,C] and then [A,D,B,C].
            int i = 0;
            while (this.IndexOf(ce) > destinationIndex)
            {
                i = IndexOf(ce);
                this.Swap(i, i - 1);
            }
            while (this.IndexOf(ce) < destinationIndex)
            {
                i = this.IndexOf(ce);
                this.Swap(i, i + 1);
            }
        }

        /// <summary>
        /// Swaps the Child Elements at the given indexes
        /// </summary>
        protected virtual void Swap(int sourceIndex, int destinationIndex)
        {
            // Out-of-range or equal indexes make Swap do nothing instead of throwing.
            if (sourceIndex < 0)
                return;

            if (sourceIndex >= Length)
                return;

            if (destinationIndex < 0)
                return;

            if (destinationIndex > Length)
                return;
            
            if (sourceIndex == destinationIndex)
                return ;

            ChildElement temp = this[destinationIndex]; 
            this[destinationIndex] = this[sourceIndex];
            this[sourceIndex] = temp;

        }

        #endregion

        #region "Clone"

        /// <summary>
        /// returns a new collection with a clone of all the elements of this collection
        /// </summary>
        public virtual object Clone()
        {
            // The ICloneable entry point always clones deeply.
            return Clone(true);
        }

        /// <summary>
        /// returns a new collection with clones of the child elements if deep is true or the same values if deep is false
        /// </summary>
        public virtual object Clone(bool deep)
        {
            // The name is always copied. A shallow clone shares the same ChildElement instances,
            // so editing an element shows in both collections.
            ChildElementCollection ceValue = new ChildElementCollection(this.Name);
            for (int i = 0; i < this.Length; i++)
            {
                if (deep)
                    ceValue.Add((ChildElement) this[i].Clone());
                else
                    ceValue.Add(this[i]);
            }
            return ceValue;
        }

        #endregion


        #region "FromXml"

        /// <summary>
        /// returns a new ChildElementCollection from a xml string
        /// </summary>
        public static ChildElementCollection FromXml(string value)
        {
            // Null or empty input gives an empty collection named "children". Malformed text
            // throws from LoadXml.
            if (string.IsNullOrEmpty(value))
                return new ChildElementCollection();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(value);
            return FromXml(doc.DocumentElement);
        }

        /// <summary>
        /// returns a new ChildElementCollection from an xml element
        /// </summary>
        public static ChildElementCollection FromXml(XmlElement value)
        {
            if (value == null)
                return new ChildElementCollection();

            // A missing name attribute gives a collection named "", because GetAttribute returns
            // an empty string.
            if (value.Name != "cec")
                throw new ArgumentException("Value is not a <cec> element");

            ChildElementCollection collection = new ChildElementCollection(value.GetAttribute("name"));
            foreach (XmlNode c in value.ChildNodes)
            {
                // Only <ce> elements are read, in document order. Text, comments and other
                // elements are skipped.
                if ((c is XmlElement) && (c.Name == "ce"))
                    collection.Add(ChildElement.FromXml((XmlElement)c));
            }

            return collection;
        }

        #endregion

        #region "ToXml"

        public virtual string ToXmlString(bool useEncodingValues = true)
        {
            return this.ToXml(new XmlDocument(), useEncodingValues).OuterXml;
        }

        /// <summary>
        /// returns this child element collection as a xml element
        /// </summary>
        public virtual XmlElement ToXml(XmlDocument document = null, bool useEncodingValues = true)
        {
            if (document == null)
                document = new XmlDocument();
            // This also changes the caller's document when one is passed in.
            document.PreserveWhitespace = true;

            XmlElement value = document.CreateElement("cec");
            value.SetAttribute("name", this.Name);
            // Elements are written in list order, so positions set with MoveTo survive a FromXml
            // round trip.
            for (int i = 0; i < Length; i++)
            {
                value.AppendChild(this[i].ToXml(document, useEncodingValues));
            }
            return value;
        }

        #endregion

    }
}
