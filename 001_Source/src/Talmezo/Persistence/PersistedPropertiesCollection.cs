using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Talmezo.Persistence
{
    /// <summary>
    /// A named set of PersistedProperty values keyed by property name, written as &lt;ppc
    /// name="..."&gt;. Properties are written in dictionary enumeration order. The static
    /// EncodingBias is shared by every collection and is read both when encoding and when decoding.
    /// </summary>
    public class PersistedPropertiesCollection : ICloneable
    {
        /// <summary>
        /// The properties of the collection, keyed by name (values are PersistedProperty instances)
        /// </summary>
        protected Dictionary<string, object> props = new Dictionary<string, object>();

        public PersistedPropertiesCollection(string name = "properties")
        {
            Name = name;
        }

        #region "Public Properties"

        /// <summary>
        /// The text encoding used when encoding properties
        /// </summary>
        public static EncodingBiasTypes EncodingBias { get; set; } = EncodingBiasTypes.UTF8;

        /// <summary>
        /// Name of the collection
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// returns the number of properties
        /// </summary>
        public virtual int Length
        {
            get { return props.Count; }
        }

        /// <summary>
        /// returns a copy of the property names, safe to iterate while changing the collection
        /// </summary>
        public virtual string[] PropertyNames
        {
            get { return props.Keys.ToArray(); }
        }

        #endregion

        #region "Getters"

        /// <summary>
        /// returns the value of the named property or the default value if it is missing
        /// </summary>
        public virtual object GetValue(string name, object defaultValue = null)
        {
            // A null name returns the default instead of reaching ContainsKey, which would throw.
            PersistedProperty property = (name != null && props.ContainsKey(name)) ? props[name] as PersistedProperty : null;
            // A property stored with a null value also yields the default.
            return (property != null && property.Value != null) ? property.Value : defaultValue;
        }

        /// <summary>
        /// returns the value of the named property when it holds a T, else the default value
        /// </summary>
        protected virtual T GetTyped<T>(string name, T defaultValue)
        {
            object value = GetValue(name);
            // The test is exact for value types. A stored int is not returned as a double, and a
            // stored double asked for as an int gives the default.
            return (value is T) ? (T)value : defaultValue;
        }

        /// <summary>
        /// An int is also accepted and converted, so a stored 42 returns "42". Booleans, doubles
        /// and other types return the default.
        /// </summary>
        public virtual string GetString(string name, string defaultValue) { object value = GetValue(name); return (value is string || value is int) ? value.ToString() : defaultValue; }
        public virtual int GetInt(string name, int defaultValue) { return GetTyped(name, defaultValue); }
        public virtual bool GetBoolean(string name, bool defaultValue) { return GetTyped(name, defaultValue); }
        public virtual AssetData GetAsset(string name, AssetData defaultValue) { return GetTyped(name, defaultValue); }
        public virtual LocationData GetLocation(string name, LocationData defaultValue) { return GetTyped(name, defaultValue); }
        public virtual PersistedPropertiesCollection GetPPC(string name, PersistedPropertiesCollection defaultValue) { return GetTyped(name, defaultValue); }
        public virtual ChildElementCollection GetCEC(string name, ChildElementCollection defaultValue) { return GetTyped(name, defaultValue); }

        #endregion

        #region "Setters"

        /// <summary>
        /// sets the named property, replacing any property of that name
        /// </summary>
        public virtual void SetValue(string name, object value, EncodingTypes encodingType = EncodingTypes.None)
        {
            // This replaces any property of the same name. The type comes from the value's runtime
            // type, so a null value is recorded as object and is dropped by ToXml. A null name
            // throws from the dictionary.
            props[name] = new PersistedProperty(name, value, null, encodingType);
        }

        public virtual void SetString(string name, string value, EncodingTypes encodingType = EncodingTypes.None) { SetValue(name, value, encodingType); }
        public virtual void SetInt(string name, int value, EncodingTypes encodingType = EncodingTypes.None) { SetValue(name, value, encodingType); }
        public virtual void SetPPC(string name, PersistedPropertiesCollection value, EncodingTypes encodingType = EncodingTypes.None) { SetValue(name, value, encodingType); }

        /// <summary>
        /// removes the named property
        /// </summary>
        public virtual void Remove(string name)
        {
            // A null name is ignored, and a name that is not present is a no-op.
            if (name != null) props.Remove(name);
        }

        #endregion

        #region "Clone"

        /// <summary>
        /// returns a deep copy of the collection
        /// </summary>
        public virtual object Clone()
        {
            PersistedPropertiesCollection clone = new PersistedPropertiesCollection(this.Name);
            foreach (string key in this.props.Keys)
            {
                // Every value in props is a PersistedProperty, so the cast holds. The inner value
                // is cloned only when it is ICloneable.
                clone.props.Add(key, (this.props[key] as ICloneable).Clone());
            }
            return clone;
        }

        #endregion

        #region "FromXml"

        /// <summary>
        /// returns a new collection from a xml string
        /// </summary>
        public static PersistedPropertiesCollection FromXml(string value)
        {
            // Null or empty input gives an empty collection named "properties". Malformed XML
            // throws an XmlException from LoadXml.
            if (string.IsNullOrEmpty(value))
                return new PersistedPropertiesCollection();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(value);
            return FromXml(doc.DocumentElement);
        }

        /// <summary>
        /// returns a new collection from a <ppc> element
        /// </summary>
        public static PersistedPropertiesCollection FromXml(XmlElement value)
        {
            if (value == null)
                return new PersistedPropertiesCollection();

            // The element name check is case-sensitive.
            if (value.Name != "ppc")
                throw new ArgumentException("Value is not a <ppc> element");

            // A missing name attribute gives an empty name, not "properties".
            PersistedPropertiesCollection ppcValue = new PersistedPropertiesCollection(value.GetAttribute("name"));
            foreach (XmlNode c in value.ChildNodes)
            {
                if (c is XmlElement)
                {
                    PersistedProperty property = PersistedProperty.FromXml(c as XmlElement);
                    // Unrecognised elements come back as null and are skipped. When a name
                    // repeats, the last element wins.
                    if (property != null)
                        ppcValue.props[property.Name] = property;
                }
            }

            return ppcValue;
        }

        #endregion

        #region "ToXml"

        public virtual string ToXmlString(bool useEncodingValues = true)
        {
            return this.ToXml(new XmlDocument(), useEncodingValues).OuterXml;
        }

        /// <summary>
        /// returns this collection as a <ppc> element
        /// </summary>
        public virtual XmlElement ToXml(XmlDocument document = null, bool useEncodingValues = true)
        {
            return CreateXMLElement("ppc", document, useEncodingValues);
        }

        /// <summary>
        /// returns an element of the given name holding the name attribute and every property
        /// </summary>
        protected virtual XmlElement CreateXMLElement(string elementName, XmlDocument document, bool useEncodingValues)
        {
            if (document == null)
                document = new XmlDocument();
            // This also changes PreserveWhitespace on a document passed in by the caller.
            document.PreserveWhitespace = true;

            XmlElement value = document.CreateElement(elementName);
            value.SetAttribute("name", this.Name);
            foreach (PersistedProperty property in props.Values)
            {
                XmlElement propElement = property.ToXml(document, useEncodingValues);
                // Properties with a null value or an unsupported type produce no element.
                if (propElement != null)
                    value.AppendChild(propElement);
            }
            return value;
        }

        #endregion
    }
}
