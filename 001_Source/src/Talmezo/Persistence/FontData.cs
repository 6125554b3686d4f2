/*
 * Holds a font's family name, size and bold, italic and underline flags. It reads them from the
 * attributes of a fontProp element and copies itself by value.
 */
using System;
using System.Xml;

namespace Talmezo.Persistence
{
    public class FontData : ICloneable
    {
        public FontData(string familyName = "", double emSize = 0, bool bold = false, bool italic = false, bool underline = false)
        {
            FamilyName = familyName;
            EmSize = emSize;
            Bold = bold;
            Italic = italic;
            Underline = underline;
        }

        #region "Public Properties"

        public virtual string FamilyName { get; set; }
        public virtual double EmSize { get; set; }
        public virtual bool Bold { get; set; }
        public virtual bool Italic { get; set; }
        public virtual bool Underline { get; set; }

        #endregion

        /// <summary>
        /// returns a new FontData from the attributes of a fontProp element
        /// </summary>
        public static FontData FromXml(XmlElement value)
        {
            // familyName comes straight from GetAttribute, which gives "" when the attribute is
            // missing; the size and flags pass 0 and false to GenericMethods, the same defaults
            // the constructor uses.
            return new FontData(value.GetAttribute("familyName"),
                GenericMethods.SafeDouble(value.GetAttribute("emSize"), 0),
                GenericMethods.SafeBoolean(value.GetAttribute("bold"), false),
                GenericMethods.SafeBoolean(value.GetAttribute("italic"), false),
                GenericMethods.SafeBoolean(value.GetAttribute("underline"), false));
        }

        public virtual object Clone()
        {
            // Every member is a string, double or boolean, so the copy shares no mutable state
            // with the original.
            return new FontData(FamilyName, EmSize, Bold, Italic, Underline);
        }
    }
}
