using System;
using System.Linq;
using System.Xml;


namespace Talmezo.Persistence
{
    public class ChildElement : PersistedPropertiesCollection, ICloneable
    {
        public ChildElement(string name = "element", string elementType = "") : base (name)
        {
            ElementType = elementType;
        }

        #region "Public Properties"

        /// <summary>
        /// Element Type of the Child Element (used when rendering)
        /// </summary>
        public virtual string ElementType { get; set; }

        /// <summary>
        /// Identifier of the Child Element (its "ID" property)
        /// </summary>
        public virtual string ID
        {
            // An element with no "ID" property gives an empty string.
            get { return GetString("ID", ""); }
        }

        #endregion

        #region "Clone"

        /// <summary>
        /// duplicates this element
        /// </summary>
        public override object Clone()
        {
            ChildElement clone = new ChildElement(this.Name, "");
            foreach (String key in this.props.Keys)
            {
                // Each value is cloned, so editing the clone leaves this element untouched. Every
                // stored value must implement ICloneable, otherwise the as-cast yields null and
                // this line throws.
                clone.props.Add(key, (this.props[key] as ICloneable).Clone());
            }
            clone.ElementType = this.ElementType;

            return clone;
        }

        #endregion

        #region "FromXml"

        /// <summary>
        /// returns a new child element from a xml string
        /// </summary>
        public new static ChildElement FromXml(string value)
        {
            // Null or empty input gives a default element named "element" with an empty type
            // instead of throwing.
            if (string.IsNullOrEmpty(value))
                return new ChildElement();

            
            XmlDocument doc = new XmlDocument();
            // Malformed XML throws an XmlException here.
            doc.LoadXml(value);
            return FromXml(doc.DocumentElement);
        }

        /// <summary>
        ///returns a new child element from a XmlElement
        /// </summary>
        public new static ChildElement FromXml(XmlElement value)
        {
            if (value == null)
                return new ChildElement();

            // Only a <ce> root is accepted; any other element name throws.
            if (value.Name != "ce")
                throw new ArgumentException("Value is not a <ce> element");


            // A missing name or type attribute comes back as an empty string.
            ChildElement ceValue = new ChildElement(value.GetAttribute("name"));
            ceValue.ElementType = value.GetAttribute("type");
            foreach (XmlNode c in value.ChildNodes)
            {
                // Text, comment and other non-element nodes are skipped, as are properties for
                // which PersistedProperty.FromXml returns null.
                if ((c is XmlElement))
                {
                    PersistedProperty ceChild = PersistedProperty.FromXml(c as XmlElement);
                    if (ceChild != null)
                        ceValue.props.Add(ceChild.Name, ceChild);
                }
            }

            return ceValue;
        }

        #endregion

        #region "ToXML"

        /// <summary>
        /// returns this child element as a xml element
        /// </summary>
        public override XmlElement ToXml(XmlDocument document = null, bool useEncodingValues = true)
        {
            XmlElement value = CreateXMLElement("ce", document, useEncodingValues);
            // The type attribute is set only when CreateXMLElement returns an element.
            if (value != null)
                value.SetAttribute("type", ElementType);
            return value;
        }

        #endregion

    }
}
