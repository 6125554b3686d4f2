/*
 * Holds an asset's filename, description and source, creates one from an XML element and copies it
 * with Clone.
 */
using System;
using System.Data.OleDb;
using System.Xml;

using Talmezo.DB;

namespace Talmezo.Persistence
{
    // ==================== AssetData
    // ==================== 
    /// <summary>Named asset data.</summary>
    public class AssetData : ICloneable
    {
        // Properties
        // ----------
        public virtual string Filename { get; set; }
        public virtual string Description { get; set; }
        public virtual string Source { get; set; }
        // ----------
        // Properties

        // Construction
        // ------------
        // Constructor.
        public AssetData(
            string filename = "",
            string description = "",
            string source = "")
        {
            Filename = filename;
            Description = description;
            Source = source;
        }
        /// <summary>
        /// Reads the filename from an attribute, and the description and source from child
        /// elements. If any read throws, the values read so far are kept and the rest stay "", so a
        /// null element gives an empty AssetData and no exception.
        /// </summary>
        public static AssetData FromXml(XmlElement value)
        {
            string filename = "";
            string description = "";
            string source = "";

            try
            {
                filename = value.GetAttribute("filename");
                description = GenericMethods.GetChildElementInnerText(value, "description", "", true);
                source = GenericMethods.GetChildElementInnerText(value, "source", "", true);
            }
            catch
            { }

            return new AssetData(filename, description, source);
        }
        // ============ Construction

        public virtual object Clone()
        {
            // Copies the three current property values into a new AssetData; since they are
            // strings, the copy shares no mutable state with the original.
            return new AssetData(Filename, Description, Source);
        }
    }
}
