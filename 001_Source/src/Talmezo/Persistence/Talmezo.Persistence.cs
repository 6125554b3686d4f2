using System;
using System.Collections.Generic;
using System.Xml;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Talmezo.Persistence
{
    /// <summary>
    /// One named, typed value and its encoding choice. It is written as a typed element such as
    /// boolProp or intProp, optionally wrapped in a Base64 encProp element.
    /// </summary>
    internal class PersistedProperty : System.ICloneable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PersistedProperty(string name, object value, Type valueType, EncodingTypes encodingType = EncodingTypes.None)
        {
            this.Name = name;
            this.Value = value;
            this.EncodingType = encodingType;

            // determine the value type
            if (valueType != null)
            {
                // An explicit type wins over the value's own type. ToXml casts Value to ValueType,
                // so the two must agree or serialising throws InvalidCastException.
                this.ValueType = valueType;
            }
            else if (value != null)
            {
                // This is the exact runtime type. ToXml matches types with ==, so a subclass of a
                // supported type is written as nothing.
                this.ValueType = value.GetType();
            }
            else
            {
                // set this to an object type
                this.ValueType = typeof(System.Object);
            }
        }

        // ***** PROPERTIES *****

        /// <summary>
        /// Gets the name of the PersistedProperty instance.
        /// </summary>
        public string Name
        {
            get; protected set;
        }

        /// <summary>
        /// Gets the value of the PersistedProperty instance.
        /// </summary>
        public object Value
        {
            get; protected set;
        }

        /// <summary>
        /// Gets the type of the PersistedProperty instance.
        /// </summary>
        public System.Type ValueType
        {
            get; protected set;
        }

        /// <summary>
        /// Gets or sets the EncodingType property value.
        /// </summary>
        public EncodingTypes EncodingType
        {
            get; set;
        }

        // ***** METHODS *****

        /// <summary>
        /// Gets a value indicating whether the specified type value can be assigned to the current PersistedProperty.
        /// </summary>
        /// <param name="destinationType">The specified type to check.</param>
        public virtual bool IsAssignableFrom(Type destinationType)
        {
            // True when the stored type can be assigned to destinationType. A null destinationType
            // throws.
            return destinationType.IsAssignableFrom(this.ValueType);
        }

        public virtual object Clone()
        {
            // Only ICloneable values are copied. Boxed structs and strings cannot be changed
            // through Value, so sharing them keeps the clone independent.
            if (this.Value is System.ICloneable)
            {
                System.ICloneable cloneable = this.Value as System.ICloneable;
                return new PersistedProperty(this.Name, cloneable.Clone(), this.ValueType, this.EncodingType);
            }
            else
            {
                return new PersistedProperty(this.Name, this.Value, this.ValueType, this.EncodingType);
            }
        }

        public static PersistedProperty FromXml(XmlElement element)
        {
            // check for null
            if (element == null) return null;

            // local variable(s)
            string valueString;
            PersistedProperty property;

            // encoded property?
            if (element.Name.ToLower().StartsWith("encProp".ToLower()))
            {
                // This branch runs for any element whose name starts with "encprop" in any casing.
                // The text is Base64 of a complete serialised property element.
                valueString = element.InnerText;
                // Line breaks from wrapped Base64 text are stripped before decoding.
                valueString = valueString.Replace("\r", "");
                valueString = valueString.Replace("\n", "");

                // ToXml writes enctype="utf8" only when the strict code-page or ASCII encoder
                // could not represent the text. Otherwise the attribute is absent.
                if (element.GetAttribute("enctype") == "utf8")
                {
                    valueString = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(valueString));
                }
                else
                {
                    // with the 1252 bias, decode with the code page it writes with
                    System.Text.Encoding codePage = (PersistedPropertiesCollection.EncodingBias == EncodingBiasTypes.CodePage1252) ? System.Text.Encoding.GetEncoding(1252) : System.Text.Encoding.Default;
                    // EncodingBias is read now, not when the data was written. Changing the bias
                    // between save and load can decode with a different code page. Text written
                    // under CodePageDefault depends on the machine's current code page.
                    valueString = codePage.GetString(System.Convert.FromBase64String(valueString));
                }

                XmlDocument encPropDoc = new XmlDocument();
                // Invalid Base64 throws FormatException, and invalid decoded XML throws
                // XmlException. The decoded element is parsed recursively, so it carries its own
                // name attribute.
                encPropDoc.LoadXml(valueString);
                property = FromXml(encPropDoc.DocumentElement);

                // set encoding type
                if (property != null)
                {
                    // Marking the property Base64 makes ToXml encode it again on the next save, so
                    // the encoding survives a round trip.
                    property.EncodingType = EncodingTypes.Base64;
                }

                return property;
            }

            // A missing name attribute gives an empty name.
            string name = element.GetAttribute("name");

            // The lower-cased compare matches the camel-cased names ToXml writes, such as
            // "boolProp".
            switch (element.Name.ToLower())
            {
                case "boolprop":
                    {
                        // ValueType is passed explicitly in each case so it equals the type ToXml
                        // tests for with ==.
                        return new PersistedProperty(name, GenericMethods.SafeBoolean(element.GetAttribute("value"), false), typeof(bool), EncodingTypes.None);
                    }
                case "intprop":
                    {
                        return new PersistedProperty(name, GenericMethods.SafeInt(element.GetAttribute("value"), 0), typeof(int), EncodingTypes.None);
                    }
                case "floatprop":
                    {
                        return new PersistedProperty(name, GenericMethods.SafeDouble(element.GetAttribute("value"), 0), typeof(double), EncodingTypes.None);
                    }
                case "stringprop":
                    {
                        // The text comes from the element's first text node; ToXml wrote CRLF as
                        // LF.
                        return new PersistedProperty(name, GenericMethods.FixLineEndings(GetNodeText(element)), typeof(string), EncodingTypes.None);
                    }
                case "dateprop":
                    {
                        // The fallback passed is DateTime.FromOADate(0), the OLE Automation base
                        // date.
                        return new PersistedProperty(name, GenericMethods.SafeDate(element.GetAttribute("value"), DateTime.FromOADate(0)), typeof(DateTime), EncodingTypes.None);
                    }
                case "rectprop":
                    {
                        return new PersistedProperty(name, new Rectangle(
                            GenericMethods.SafeInt(element.GetAttribute("left"), 0),
                            GenericMethods.SafeInt(element.GetAttribute("top"), 0),
                            GenericMethods.SafeInt(element.GetAttribute("width"), 0),
                            GenericMethods.SafeInt(element.GetAttribute("height"), 0)), typeof(Rectangle), EncodingTypes.None);
                    }
                case "colorprop":
                    {
                        return new PersistedProperty(name, ColorData.FromXml(element), typeof(ColorData), EncodingTypes.None);
                    }
                case "fontprop":
                    {
                        return new PersistedProperty(name, FontData.FromXml(element), typeof(FontData), EncodingTypes.None);
                    }
                case "assetprop":
                    {
                        return new PersistedProperty(name, AssetData.FromXml(element), typeof(AssetData), EncodingTypes.None);
                    }
                case "locationprop":
                    {
                        return new PersistedProperty(name, LocationData.FromXml(element), typeof(LocationData), EncodingTypes.None);
                    }
                case "ppcprop":
                    {
                        // The nested <ppc> must be the first child node. If whitespace text comes
                        // first, the cast gives null and an empty collection is loaded.
                        return new PersistedProperty(name, PersistedPropertiesCollection.FromXml(element.FirstChild as XmlElement),
                            typeof(PersistedPropertiesCollection), EncodingTypes.None);
                    }
                case "cecprop":
                    {
                        // The same first-child rule applies to the nested collection element.
                        return new PersistedProperty(name, ChildElementCollection.FromXml(element.FirstChild as XmlElement),
                            typeof(ChildElementCollection), EncodingTypes.None);
                    }
            }

            // Unknown element names give null; PersistedPropertiesCollection.FromXml skips them.
            return null;
        }

        /// <summary>
        /// Returns the first text node only. CDATA sections have a different node type and are
        /// skipped, and text split by a comment is cut at the first part. The result is empty when
        /// there is no text node.
        /// </summary>
        protected static string GetNodeText(XmlElement element)
        {
            if (element == null || element.FirstChild == null) return "";

            // local variable(s)
            XmlNode node = element.FirstChild;
            while (node != null && node.NodeType != XmlNodeType.Text)
            {
                node = node.NextSibling;
            }
            if (node == null) return "";

            return GenericMethods.SafeString(node.Value, "", false);
        }

        /// <summary>
        /// Returns null when Value is null or the type is unsupported, and the caller then writes
        /// nothing.
        /// </summary>
        public virtual System.Xml.XmlElement ToXml(System.Xml.XmlDocument document, bool useEncodingValues = true)
        {
            // check for null
            if (this.Value == null || this.ValueType == null) return null;

            // ensure document exists
            if (document == null) document = new System.Xml.XmlDocument();

            // local variable(s)
            System.Xml.XmlElement propElement = null;

            // Types are matched exactly with ==, so derived types fall through to the final else.
            if (this.ValueType == typeof(bool))
            {
                propElement = this.NewPropertyElement(document, "boolProp", this.Name);
                // Boolean.ToString gives "True", so it is lower-cased to "true" or "false".
                propElement.SetAttribute("value", ((bool)this.Value).ToString().ToLower());
            }
            else if (this.ValueType == typeof(int))
            {
                propElement = this.NewPropertyElement(document, "intProp", this.Name);
                propElement.SetAttribute("value", ((int)this.Value).ToString());
            }
            else if (this.ValueType == typeof(double))
            {
                propElement = this.NewPropertyElement(document, "floatProp", this.Name);
                // The current culture is used, so 1.5 is written as "1,5" under a comma-decimal
                // culture.
                propElement.SetAttribute("value", ((double)this.Value).ToString());
            }
            else if (this.ValueType == typeof(String))
            {
                propElement = this.NewPropertyElement(document, "stringProp", this.Name);
                // CRLF is stored as LF; the reader applies FixLineEndings.
                propElement.InnerText = ((String)this.Value).Replace("\r\n", "\n");
            }
            else if (this.ValueType == typeof(DateTime))
            {
                propElement = this.NewPropertyElement(document, "dateProp", this.Name);
                // This format drops milliseconds and the time zone and uses day and month names
                // from the current culture, so a round trip loses sub-second precision.
                propElement.SetAttribute("value", ((DateTime)this.Value).ToString("ddd MMM dd HH:mm:ss yyyy"));
            }
            else if (this.ValueType == typeof(Rectangle))
            {
                propElement = this.NewPropertyElement(document, "rectProp", this.Name);
                Rectangle value = (Rectangle)this.Value;
                propElement.SetAttribute("left", value.Left.ToString());
                propElement.SetAttribute("top", value.Top.ToString());
                propElement.SetAttribute("width", value.Width.ToString());
                propElement.SetAttribute("height", value.Height.ToString());
            }
            else if (this.ValueType == typeof(ColorData))
            {
                propElement = this.NewPropertyElement(document, "colorProp", this.Name);
                propElement.SetAttribute("value", ((ColorData)this.Value).HTMLString);
            }
            else if (this.ValueType == typeof(FontData))
            {
                propElement = this.NewPropertyElement(document, "fontProp", this.Name);
                FontData value = (FontData)this.Value;
                propElement.SetAttribute("familyName", value.FamilyName);
                propElement.SetAttribute("emSize", value.EmSize.ToString());
                propElement.SetAttribute("bold", value.Bold.ToString().ToLower());
                propElement.SetAttribute("italic", value.Italic.ToString().ToLower());
                propElement.SetAttribute("underline", value.Underline.ToString().ToLower());
            }
            else if (this.ValueType == typeof(AssetData))
            {
                propElement = this.NewPropertyElement(document, "assetProp", this.Name);
                AssetData value = (AssetData)this.Value;
                propElement.SetAttribute("filename", value.Filename);
                // Description and source are child elements written only when non-empty, with CRLF
                // stored as LF.
                if (!String.IsNullOrEmpty(value.Description))
                {
                    System.Xml.XmlElement descElement = document.CreateElement("description");
                    descElement.InnerText = value.Description.Replace("\r\n", "\n");
                    propElement.AppendChild(descElement);
                }
                if (!String.IsNullOrEmpty(value.Source))
                {
                    System.Xml.XmlElement descElement = document.CreateElement("source");
                    descElement.InnerText = value.Source.Replace("\r\n", "\n");
                    propElement.AppendChild(descElement);
                }
            }
            else if (this.ValueType == typeof(LocationData))
            {
                propElement = this.NewPropertyElement(document, "locationProp", this.Name);
                LocationData value = (LocationData)this.Value;
                // "from" is always written, even when empty. "to" and "map" are omitted when empty
                // and read back as "".
                propElement.SetAttribute("from", value.StartPoint);
                if (!String.IsNullOrEmpty(value.EndPoint))
                {
                    propElement.SetAttribute("to", value.EndPoint);
                }
                if (!String.IsNullOrEmpty(value.MapName))
                {
                    propElement.SetAttribute("map", value.MapName);
                }
            }
            else if (this.ValueType == typeof(PersistedPropertiesCollection))
            {
                propElement = this.NewPropertyElement(document, "ppcProp", this.Name);
                // The nested collection is the only child, which is where the ppcProp reader looks
                // for it as FirstChild. useEncodingValues is passed down so nested properties
                // follow the same choice.
                propElement.AppendChild(((PersistedPropertiesCollection)this.Value).ToXml(document, useEncodingValues));
            }
            else if (this.ValueType == typeof(ChildElementCollection))
            {
                propElement = this.NewPropertyElement(document, "cecProp", this.Name);
                propElement.AppendChild(((ChildElementCollection)this.Value).ToXml(document, useEncodingValues));
            }
            else
            {
                return null;
            }

            // The whole plain element, including its name attribute, goes inside the Base64, so
            // encProp itself has no name attribute. With useEncodingValues false the plain element
            // is written, and reading it back gives EncodingType None.
            if (useEncodingValues == true && this.EncodingType == EncodingTypes.Base64)
            {
                System.Xml.XmlElement encodedPropElement = document.CreateElement("encProp");
                byte[] encodedBytes;

                // The encoders in the static fields use exception fallbacks. Any character the
                // chosen code page cannot map throws here and sends the text to the UTF-8 branch.
                try
                {
                    // Use encoding based on encoding bias type
                    switch (PersistedPropertiesCollection.EncodingBias)
                    {
                        case EncodingBiasTypes.CodePage1252:
                            {
                                encodedBytes = codePage1252Encoding.GetBytes(propElement.OuterXml);
                                break;
                            }
                        case EncodingBiasTypes.CodePageDefault:
                            {
                                encodedBytes = defaultCodePageEncoding.GetBytes(propElement.OuterXml);
                                break;
                            }
                        default:
                            {
                                // The UTF8 bias, the default, tries strict ASCII first. For
                                // example, "cafe" is stored as ASCII bytes with no enctype, while
                                // "café" fails ASCII and is stored as UTF-8 with enctype="utf8".
                                encodedBytes = asciiEncoding.GetBytes(propElement.OuterXml);
                                break;
                            }
                    }
                }
                catch (System.Text.EncoderFallbackException)
                {
                    // this is a UTF-8 string
                    encodedPropElement.SetAttribute("enctype", "utf8");

                    // UTF-8
                    encodedBytes = System.Text.Encoding.UTF8.GetBytes(propElement.OuterXml);
                }

                // Convert the byte array to Base64 and return new encoded element as a child
                encodedPropElement.InnerText = System.Convert.ToBase64String(encodedBytes);
                // The encoded element is returned in place of the plain one.
                return encodedPropElement;
            }
            else
            {
                return propElement;
            }
        }

        /// <summary>
        /// Returns true when the text has any character outside ASCII. Null, empty and pure-ASCII
        /// text return false.
        /// </summary>
        protected virtual bool IsUTF8String(string source)
        {
            // check for null or empty strings
            if (String.IsNullOrEmpty(source)) return false;

            // local variables
            byte[] utf8Bytes;
            byte[] defaultBytes;
            byte[] asciiBytes = null;

            // Convert to default bytes
            defaultBytes = System.Text.Encoding.Default.GetBytes(source);

            // Convert to UTF-8 bytes
            utf8Bytes = System.Text.Encoding.UTF8.GetBytes(source);

            // Convert to ASCII bytes
            // according to documentation (https://msdn.microsoft.com/en-us/library/y4k25sw6(v=vs.110).aspx)
            // The .NET encoding class only throws an exception during conversion if the object is specifically 
            // created to use this behavior - so we'll use a specific encoding object
            // create an ascii encoding object - don't replace on error
            System.Text.Encoding asciiEncoding = System.Text.Encoding.GetEncoding(System.Text.Encoding.ASCII.WebName,
                new System.Text.EncoderExceptionFallback(), new System.Text.DecoderExceptionFallback());
            // *** attempt to get the bytes ***
            try
            {
                // Convert to ascii
                asciiBytes = asciiEncoding.GetBytes(source);
                Trace.TraceInformation("passed ascii");

                // If we get here, we've passed the first test, this string contains only 
                // ASCII characters, therefore, it's not a UTF-8 string
                return false;
            }
            catch (System.Text.EncoderFallbackException)
            {
                Trace.TraceInformation("failed ascii");

                // ascii encoding failed, it may be a UTF-8 string
                byte[] utf8TestBytes = System.Text.Encoding.UTF8.GetBytes(source);
                Trace.TraceInformation("utf8 bytes good?");
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Creates a new value node of the specified type and returns the instance.
        /// </summary>
        /// <param name="document">The document that creates the element.</param>
        /// <param name="elementName">The name of the element.</param>
        /// <param name="propertyName">The value of the name attribute.</param>
        protected virtual System.Xml.XmlElement NewPropertyElement(System.Xml.XmlDocument document, string elementName, string propertyName)
        {
            // create the element
            System.Xml.XmlElement element = document.CreateElement(elementName);

            // set the name attribute
            element.SetAttribute("name", propertyName);

            // return the element
            return element;
        }

        // ***** FIELDS *****

        /// <summary>
        /// The text encoding for the current code page.
        /// </summary>
        protected static System.Text.Encoding defaultCodePageEncoding = System.Text.Encoding.GetEncoding(System.Text.Encoding.Default.WebName,
                new System.Text.EncoderExceptionFallback(), new System.Text.DecoderExceptionFallback());

        /// <summary>
        /// The text encoding for the code page 1252.
        /// </summary>
        protected static System.Text.Encoding codePage1252Encoding =  System.Text.Encoding.GetEncoding(1252,
                new System.Text.EncoderExceptionFallback(), new System.Text.DecoderExceptionFallback());

        /// <summary>
        /// The text encoding for the ASCII code page.
        /// </summary>
        protected static System.Text.Encoding asciiEncoding = System.Text.Encoding.GetEncoding(System.Text.Encoding.ASCII.WebName,
                new System.Text.EncoderExceptionFallback(), new System.Text.DecoderExceptionFallback());

    }
}

namespace Talmezo.Components
{
    /// <summary>
    /// Flags for what to search and where to search
    /// </summary>
    [Flags]
    internal enum TextFinderLocations
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,
        /// <summary>
        /// Search text properties of all container types
        /// </summary>
        TextProperties = 1,
        /// <summary>
        /// Search asset filenames, descriptions and sources 
        /// of all container types
        /// </summary>
        Assets = 2,
        /// <summary>
        /// Search title and identifier strings for lessons
        /// and lesson maps
        /// </summary>
        TitleIdentifier = 4,
        /// <summary>
        /// Search sbType strings for lesson maps
        /// and child elements
        /// </summary>
        SBType = 8,
        /// <summary>
        /// Search name attribute of child elements
        /// </summary>
        ChildElementNames = 16,
        /// <summary>
        /// Search classification strings for lessons
        /// and lesson maps
        /// </summary>
        Classification = 32,
    }

    /// <summary>
    /// Enumeration for the match types supported by the
    /// text finder.
    /// </summary>
    internal enum TextFinderMatchTypes
    {
        Contains = 0,
        BeginsWith,
        EndsWith
    }

    /// <summary>
    /// Container Type return codes for the text
    /// finder routines.
    /// </summary>
    internal enum TextFinderContainerTypes
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// This was used with the prop parameter
        /// of a matching handler.
        /// </summary>
        PersistedPropertiesCollection,

        /// <summary>
        /// This was used with the node parameter
        /// of a matching handler.
        /// </summary>
        ChildElement,

        /// <summary>
        /// This was used with the container parameter
        /// of a matching handler.
        /// </summary>
        ChildElementCollection
    }

}

namespace Talmezo.Persistence
{
    /// <summary>
    /// Base64 wraps the serialised property in an encProp element when it is written.
    /// </summary>
    public enum EncodingTypes
    {
        None = 0,
        Base64,
    }

    /// <summary>
    /// This selects the encoder tried first for Base64 properties. UTF8 means strict ASCII, then
    /// UTF-8 when that fails.
    /// </summary>
    public enum EncodingBiasTypes
    {
        UTF8 = 0,
        CodePage1252 = 1,
        CodePageDefault = 2,
    }
}

namespace Talmezo.Persistence
{
    /// <summary>
    /// Enumeration types for LessonTypes
    /// </summary>
    public enum LessonTypes
    {
        /// <summary>
        /// Lesson is of the Database type
        /// </summary>
        Database = -2,

        /// <summary>
        /// Lesson is not one of the enumerated values.
        /// </summary>
        Invalid = -1,

        /// <summary>
        /// Lesson is of the Group type
        /// </summary>
        Group = 0,

        /// <summary>
        /// Lesson is of the Lesson type
        /// </summary>
        Lesson = 1,

        /// <summary>
        /// The type is unknown
        /// </summary>
        Unknown = 2
    }
}

namespace Talmezo.Components
{
    /// <summary>
    /// Flags for the lesson XML output.
    /// </summary>
    [Flags]
    internal enum XmlOutputFlags
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,
        /// <summary>
        /// Prettyprint
        /// </summary>
        Prettyprint = 64,
        /// <summary>
        /// Include processing instructions
        /// </summary>
        IncludeProcessingInstructions = 128,
        /// <summary>
        /// Don't encode properties (if allowed value)
        /// </summary>
        DontEncodeProperties = 256,
        /// <summary>
        /// Include @lessonId@ tokens instead of lesson id
        /// </summary>
        IncludeLessonTokens = 512
    }

    /// <summary>
    /// Flags for the lesson optimization.
    /// </summary>
    [Flags]
    internal enum LessonOptimizeFlags
    {
        /// <summary>
        /// These are bit flags and can be combined, for example RemoveBlankProps | RemoveEmptyMaps
        /// = 6.
        /// </summary>
        None = 0,
        OptimizeStoryboards = 1,
        RemoveBlankProps = 2,
        RemoveEmptyMaps = 4,
        RemoveLastModified = 8,
        RemoveOrphanedStoryboards = 16,
        RemoveNonProjectProps = 32,
    }
}

namespace Talmezo.DB
{
    /// <summary>
    /// The numbers do not rank the rights: ReadOnly (2) is greater than Administrator (1), and
    /// Superuser (-2) is the lowest. Numeric comparisons do not order privilege.
    /// </summary>
    public enum DatabaseAccessRights
    {
        Superuser = -2,
        None = -1,
        ReadWrite = 0,
        Administrator = 1,
        ReadOnly = 2,
    }
}

namespace Talmezo.DB
{
    /// <summary>
    /// Database types reflecting possible database
    /// formats used for SCO storage
    /// </summary>
    public enum DatabaseTypes
    {
        /// <summary>
        /// Unknown database type
        /// </summary>
        Unknown = -2,

        /// <summary>
        /// Invalid database type or structure
        /// </summary>
        Invalid = -1,

        /// <summary>
        /// Database is a Microsoft Access database (MDB)
        /// </summary>
        Mdb = 0,

        /// <summary>
        /// Database is Microsoft SQL Server database
        /// </summary>
        SqlServer = 1
    }
}

namespace Talmezo.DB
{
    /// <summary>
    /// Flags for saving course descriptions.
    /// </summary>
    [Flags]
    public enum SaveCourseDescriptionFlags
    {
        /// <summary>
        /// Default is 15 = 1 + 2 + 4 + 8, covering every flag except SaveLessonProperties (16).
        /// </summary>
        Default = 15,
        None = 0,
        AddNewDescriptions = 1,
        UpdateExistingDescriptions = 2,
        DeleteUnmappedItems = 4,
        SaveCourseMap = 8,
        SaveLessonProperties = 16,
    }
}

namespace Talmezo.Components
{
    internal enum DataChangeTypes
    {
        Unknown = -1,

        Other = 0,

        LessonChanged = 1,

        LessonMapChanged = 2,

        StoryboardChanged = 3,

        StoryboardAdded = 4,

        StoryboardDeleted = 5,

        StoryboardMoved = 6,

        PropertyChanged = 7,

        ChildElementAdded = 8,

        ChildElementDeleted = 9,

        ChildElementMoved = 10,

        ChildElementReplaced = 11,

        RemediationChanged = 12,

        AssetDescriptionChange = 13,

        AssetSourceChange = 14,

        AssetFilenameChange = 15,

        LocationStartPointChange = 16,

        LocationEndPointChange = 17,

        MediaOptionCaptionsChange = 18,

        MediaOptionsAutoplayChange = 19,

        MediaOptionsLoopChange = 20,

        SequencerPositionChange = 21,

        CommandChange = 22,

        CommonPropertiesChange = 23,

        SequencerMediaChange = 24,

        PurgeStoryboards = 25,

        RecoverStoryboards = 26,

        LessonMapAdded = 27,

        LessonMapDeleted = 28,

        StoryboardsPasted = 29,

        CanvasElementChanged = 30,

        CanvasElementAdded = 31,

        CanvasElementDeleted = 32,

        CanvasElementPropertyChanged = 33,

        CanvasElementMoved = 34,

        CanvasActionChanged = 35,

        PackageFolderChanged = 36,

        PackageAssetChanged = 37,

        PackageAssetDescriptionChanged = 38,

        PackageAssetSourceChanged = 39,

        StoryboardDataChanged = 40,
    }
}

namespace Talmezo.DB
{
    public delegate void ValidationCompleteEventHandler(object sender, ValidationCompleteEventArgs e);
}

namespace Talmezo.DB
{
    public delegate void ValidationStageBeginEventHandler(object sender, ValidationStageBeginEventArgs e);
}

namespace Talmezo.DB
{
    public delegate void ValidationStageCompleteEventHandler(object sender, ValidationStageCompleteEventArgs e);
}

namespace Talmezo.DB
{
    /// <summary>
    /// Enumeration for LessonLockTypes
    /// </summary>
    public enum LessonLockTypes
    {
        /// <summary>
        /// Lock type is ConnectionTest, used internally
        /// by Connect to test connections
        /// </summary>
        ConnectionTest = -2,

        /// <summary>
        /// Lock type is none or not relevant
        /// for a particular property.
        /// </summary>
        None = -1,

        /// <summary>
        /// Lock type is unknown or indeterminate
        /// </summary>
        Unknown,

        /// <summary>
        /// Lock type is EditLesson, indicating
        /// the object or property inspected is
        /// locked for editing a lesson
        /// </summary>
        EditLesson,

        /// <summary>
        /// Lock type is ReadLesson, indicating
        /// the object or property inspected is
        /// locked for reading a lesson
        /// </summary>
        ReadLesson,

        /// <summary>
        /// Lock type is EditGuide, indicating
        /// the object or property inspected is
        /// locked for editing a guide
        /// </summary>
        EditGuide,

        /// <summary>
        /// Lock type is ReadGuide, indicating
        /// the object or property inspected is
        /// locked for reading a guide
        /// </summary>
        ReadGuide,

        /// <summary>
        /// Lock type is Closed, usually indicates
        /// the property should be explicitly closed for
        /// write (read locks are closed at the end of an
        /// operation if not closed explicitly)
        /// </summary>
        Closed
    }
}

namespace Talmezo.Components
{
    using System;

    /// <summary>
    /// Container for LessonReferenceLockStatusTypes enumerated
    /// values.
    /// </summary>
    internal enum LessonReferenceLockStatusTypes
    {
        /// <summary>
        /// Each Multiple* value is the matching single value plus 4. For example, ReadLock 2
        /// becomes MultipleWithRead 6, and Closed 4 becomes MultipleWithClosed 8.
        /// </summary>
        Error = -2,

        NotQueried = -1,

        None = 0,

        OtherUnknown = 1,

        ReadLock = 2,

        WriteLock = 3,

        Closed = 4,

        MultipleWithOtherUnknown = 5,

        MultipleWithRead = 6,

        MultipleWithWrite = 7,

        MultipleWithClosed = 8,
    }
}

namespace Talmezo.Persistence
{
    internal delegate void LessonMapControllerEventHandler(object sender, LessonMapControllerEventArgs e);
}

namespace Talmezo.Persistence
{
    /// <summary>
    /// Supported wildcard tokens when getting and setting
    /// labels from a lesson map controller.  Token
    /// implies a dynamic value that will be extrapolated based
    /// on the storyboard at the time the format is applied.
    /// </summary>
    internal class LessonMapControllerLabelTokens
    {

        /// <summary>
        /// Token for Title or (if empty) SBID (primarily for
        /// displaying storyboard lists).
        /// </summary>
        public const string TITLE_OR_SBID = ("%TITLE_OR_SBID%");

        /// <summary>
        /// Token for Title
        /// </summary>
        public const string TITLE = ("%TITLE%");

        /// <summary>
        /// Token for ID
        /// </summary>
        public const string IDENTIFIER = ("%IDENTIFIER%");

        /// <summary>
        /// Token for SBID
        /// </summary>
        public const string SBID = ("%SBID%");

        /// <summary>
        /// Token for Absolute Position
        /// </summary>
        public const string ABSPOS = ("%ABSPOS%");

        /// <summary>
        /// Token for the Count of Storyboards on the Map
        /// </summary>
        public const string ABSCOUNT = ("%ABSCOUNT%");

        /// <summary>
        /// Token for relative position amongst peers
        /// </summary>
        public const string RELPOS = ("%RELPOS%");

        /// <summary>
        /// Token for relative count amongst peers
        /// </summary>
        public const string RELCOUNT = ("%RELCOUNT%");

        /// <summary>
        /// Token for Relative Path
        /// </summary>
        public const string RELPATH = ("%RELPATH%");
    }

}

namespace Talmezo.Persistence
{
    /// <summary>
    /// Location tokens that start with an underscore and name a storyboard by its position relative
    /// to the current one rather than by sbid.
    /// </summary>
    internal class RelativeLocations
    {
        /// <summary>
        /// Reference to current object.
        /// </summary>
        public const string Current = ("_current");

        /// <summary>
        /// Reference to first child of current object.
        /// </summary>
        public const string FirstChild = ("_firstChild");

        /// <summary>
        /// Reference to first sibling of current object.
        /// </summary>
        public const string FirstSibling = ("_firstSibling");

        /// <summary>
        /// Reference to first storyboard in storyboard collection.
        /// </summary>
        public const string FirstStoryboard = ("_firstStoryboard");

        /// <summary>
        /// Reference to last child of current object.
        /// </summary>
        public const string LastChild = ("_lastChild");

        /// <summary>
        /// Reference to last descendant of current object,
        /// recursively.
        /// </summary>
        public const string LastDescendant = ("_lastDescendant");

        /// <summary>
        /// Reference to last sibling of current object.
        /// </summary>
        public const string LastSibling = ("_lastSibling");

        /// <summary>
        /// Reference to last storyboard in storyboard collection.
        /// </summary>
        public const string LastStoryboard = ("_lastStoryboard");

        /// <summary>
        /// Reference to next linear child of current object,
        /// which is the next child of the first ancestor of
        /// current object with more than one child.
        /// </summary>
        public const string NextLinear = ("_nextLinear");

        /// <summary>
        /// Reference to next sibling of current object.
        /// </summary>
        public const string NextSibling = ("_nextSibling");

        /// <summary>
        /// Reference to parent of current object.
        /// </summary>
        public const string Parent = ("_parent");

        /// <summary>
        /// Reference to previous linear child of current object,
        /// which is the next child of the first ancestor of
        /// current object with more than one child.
        /// </summary>
        public const string PreviousLinear = ("_previousLinear");

        /// <summary>
        /// Reference to previous sibling of current object.
        /// </summary>
        public const string PreviousSibling = ("_previousSibling");

        /// <summary>
        /// Reference to top-most ancestor of current object,
        /// which is the oldest parent.
        /// </summary>
        public const string TopAncestor = ("_topAncestor");

        /// <summary>
        /// Reference to the default map - this is the lesson itself
        /// which is used to launch courses.
        /// </summary>
        public const string DefaultMap = "_default";
        
        /// <summary>
        /// Value refers to the current map
        /// </summary>
        public const string CurrentMap = "";

        /// <summary>
        /// Determines if the specified value is a recognized relative location
        /// token or reference.
        /// </summary>
        /// <param name="locationName">The location name to check.</param>
        public static bool IsRelativeLocation(string locationName)
        {
            // DefaultMap ("_default") and CurrentMap ("") are not listed, so they return false. A
            // null name matches no case and also returns false.
            switch (locationName)
            {
                case (RelativeLocations.Current):
                case (RelativeLocations.FirstChild):
                case (RelativeLocations.FirstStoryboard):
                case (RelativeLocations.FirstSibling):
                case (RelativeLocations.LastChild):
                case (RelativeLocations.LastStoryboard):
                case (RelativeLocations.LastDescendant):
                case (RelativeLocations.LastSibling):
                case (RelativeLocations.NextLinear):
                case (RelativeLocations.NextSibling):
                case (RelativeLocations.Parent):
                case (RelativeLocations.PreviousLinear):
                case (RelativeLocations.PreviousSibling):
                case (RelativeLocations.TopAncestor):
                    {
                        return true;
                    }
            }

            return false;
        }
    }
}

namespace Talmezo.Persistence
{
    /// <summary>
    /// One storyboard: an sbid, descriptive strings, a short id, properties and child elements,
    /// written as a &lt;storyboard&gt; element.
    /// </summary>
    public class Storyboard : System.ICloneable
    {
        public Storyboard()
        {
            // Every storyboard starts with a new GUID in "D" format (36 characters with hyphens).
            // A ShortID of -1 means unset, and ToXml omits the shortid attribute for it.
            this.SBID = System.Guid.NewGuid().ToString("D");
            this.Title = "New Storyboard";
            this.Identifier = "";
            this.SBType = "";
            this.ShortID = -1;

            this.Classification = "";

            this.Properties = new PersistedPropertiesCollection("properties");
            this.Children = new ChildElementCollection("children");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Storyboard(string sbid) : this()
        {
            // The given sbid replaces the generated GUID as-is; null or empty is not replaced
            // here.
            this.SBID = sbid;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Storyboard(string title, string identifier) : this()
        {
            this.Title = title;
            this.Identifier = identifier;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Storyboard(string sbid, string title, string identifier, string sbType) : this()
        {
            this.SBID = sbid;
            this.Title = title;
            this.Identifier = identifier;
            this.SBType = sbType;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Storyboard(string sbid, string title, string identifier, string sbType, int shortID) : this()
        {
            this.SBID = sbid;
            this.Title = title;
            this.Identifier = identifier;
            this.SBType = sbType;
            this.ShortID = shortID;
        }

        public virtual string SBID
        {
            get;
            // StoryboardCollection keys storyboards by SBID, so changing it after Add leaves the
            // storyboard under its old key.
            protected internal set;
        }

        public virtual string Title
        {
            get;
            set;
        }

        public virtual string Identifier
        {
            get;
            set;
        }

        public virtual string SBType
        {
            get;
            set;
        }

        public virtual int ShortID
        {
            get;
            set;
        }

        public virtual string Classification
        {
            get;
            set;
        }

        public virtual PersistedPropertiesCollection Properties
        {
            get; protected set;
        }

        public virtual ChildElementCollection Children
        {
            get;
            protected set;
        }

        public object Clone()
        {
            // The clone keeps the same SBID.
            return this.Clone(this.SBID);
        }

        public Storyboard Clone(string sbid)
        {
            // check for an sbid
            if (String.IsNullOrEmpty(sbid))
            {
                // A null or empty sbid gets a new GUID, so a clone never has an empty SBID.
                sbid = System.Guid.NewGuid().ToString("D");
            }

            // Properties and children are deep-copied, so edits to the clone do not reach the
            // original.
            Storyboard clone = new Storyboard(sbid, this.Title, this.Identifier, this.SBType, this.ShortID)
            {
                Classification = this.Classification,
                Properties = (PersistedPropertiesCollection)this.Properties.Clone(),
                Children = (ChildElementCollection)this.Children.Clone(true)
            };

            return clone;
        }

        public static Storyboard FromXml(string value)
        {
            // Null or empty input gives a new storyboard with a fresh GUID. Malformed XML throws
            // from LoadXml.
            if (String.IsNullOrEmpty(value)) return new Storyboard();

            // local variables
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.LoadXml(value);
            return FromXml(document.DocumentElement);
        }

        public static Storyboard FromXml(System.Xml.XmlElement value)
        {
            // check for null
            if (value == null) return new Storyboard();
            // A null element gives a new storyboard. The name check is case-sensitive.
            if (value.Name != "storyboard")	// check for a valid storyboard element
            {
                throw new ArgumentException("Value is not a <storyboard> element");
            }

            // create storyboard
            Storyboard storyboard = new Storyboard(value.GetAttribute("sbid"), value.GetAttribute("title"), value.GetAttribute("identifier"),
                value.GetAttribute("type"), GenericMethods.SafeInt(value.GetAttribute("shortid"), -1));
            // A missing sbid attribute leaves an empty SBID in place of the generated GUID, and a
            // missing classification gives "".
            storyboard.Classification = value.GetAttribute("classification");

            foreach (System.Xml.XmlNode node in value.ChildNodes)
            {
                if (node is System.Xml.XmlElement)
                {
                    // A later ppc or cec element replaces an earlier one, and other element names
                    // are ignored. If either is absent, the empty collections from the constructor
                    // remain.
                    switch (node.Name)
                    {
                        case "ppc":
                            storyboard.Properties = PersistedPropertiesCollection.FromXml((System.Xml.XmlElement)node);
                            break;
                        case "cec":
                            storyboard.Children = ChildElementCollection.FromXml((System.Xml.XmlElement)node);
                            break;
                    }
                }
            }

            // return new storyboard
            return storyboard;
        }

        public string ToXmlString(bool useEncodingValues = true)
        {
            return this.ToXml(new System.Xml.XmlDocument(), useEncodingValues).OuterXml;
        }

        public System.Xml.XmlElement ToXml(System.Xml.XmlDocument document = null, bool useEncodingValues = true)
        {
            // ensure document exists
            if (document == null) document = new System.Xml.XmlDocument();

            // ensure the document preserves whitespace
            document.PreserveWhitespace = true;

            // Create a new storyboard element
            System.Xml.XmlElement storyboardElement = document.CreateElement("storyboard");

            // Set node-level attributes
            storyboardElement.SetAttribute("sbid", this.SBID);
            // title and type are always written. identifier, classification and shortid are
            // omitted when empty or -1, and FromXml reads them back as "" and -1.
            storyboardElement.SetAttribute("title", this.Title);

            // add identifier if necessary
            if (!String.IsNullOrEmpty(this.Identifier))
            {
                storyboardElement.SetAttribute("identifier", this.Identifier);
            }

            // add type
            storyboardElement.SetAttribute("type", this.SBType);

            // add classification if necessary
            if (!String.IsNullOrEmpty(this.Classification))
            {
                storyboardElement.SetAttribute("classification", this.Classification);
            }

            // add shortId if necessary
            if (this.ShortID != -1)
            {
                storyboardElement.SetAttribute("shortid", Convert.ToString(this.ShortID));
            }

            // Append storyboard properties
            storyboardElement.AppendChild(this.Properties.ToXml(document, useEncodingValues));

            // build children node if necessary
            if ((this.Children.Length > 0))
            {
                // Properties are always written, but children only when there are any. An absent
                // cec leaves the constructor's empty collection when read back.
                storyboardElement.AppendChild(this.Children.ToXml(document, useEncodingValues));
            }

            return storyboardElement;
        }
    }
}

namespace Talmezo.Persistence
{
    /// <summary>
    /// Storyboards keyed by SBID. Enumeration follows dictionary order, which is not the map order;
    /// ToArray with a map gives map order.
    /// </summary>
    public class StoryboardCollection : IEnumerable, ICloneable
    {
        protected Dictionary<string, Storyboard> storyboards = new Dictionary<string, Storyboard>();

        /// <summary>
        /// Constructor
        /// </summary>
        public StoryboardCollection()
        {
        }

        public virtual void Add(Storyboard sb)
        {
            // check for null
            if (sb == null) return;

            // Dictionary.Add throws on a duplicate key, so a storyboard with the same SBID is
            // removed first and the new instance replaces it. A null SBID throws from ContainsKey.
            if (this.Contains(sb))
            {
                this.storyboards.Remove(sb.SBID);
            }
            this.storyboards.Add(sb.SBID, sb);
        }

        public virtual void Remove(Storyboard sb)
        {
            // check for null
            if (sb == null) return;

            this.Remove(sb.SBID);
        }

        public virtual void Remove(string sbid)
        {
            if (this.Contains(sbid))
            {
                this.storyboards.Remove(sbid);
            }
        }

        public virtual void Clear()
        {
            this.storyboards.Clear();
        }

        public virtual bool Contains(Storyboard sb)
        {
            if (sb == null) return false;

            // A null SBID throws from ContainsKey.
            return this.storyboards.ContainsKey(sb.SBID);
        }

        /// <summary>
        /// An empty sbid returns false even when a storyboard is stored under "". Remove and the
        /// indexer therefore cannot reach such an entry.
        /// </summary>
        public virtual bool Contains(string sbid)
        {
            // verify there is a sbid value
            if (String.IsNullOrEmpty(sbid)) return false;

            return this.storyboards.ContainsKey(sbid);
        }

        /// <summary>
        /// Returns a storyboard by sbid, or null if the sbid
        /// does not exist in the current collection.
        /// </summary>
        public virtual Storyboard this[string sbid]
        {
            get
            {
                if (this.Contains(sbid))
                {
                    return this.storyboards[sbid];
                }
                else
                {
                    return null;
                }
            }
        }

        public virtual int Length
        {
            get
            {
                return this.storyboards.Count;
            }
        }

        /// <summary>
        /// Provides the containing object with an enumerator.
        /// </summary>
        public virtual System.Collections.IEnumerator GetEnumerator()
        {
            return this.storyboards.Values.GetEnumerator();
        }

        /// <summary>
        /// Creates a clone of the storyboard collection - includes cloning child elements.
        /// </summary>
        /// <returns>The cloned StoryboardCollection instance.</returns>
        public virtual object Clone()
        {
            // The parameterless clone is deep.
            return this.Clone(true);
        }

        /// <summary>
        /// Creates a clone of the storyboard collection; the storyboards
        /// are cloned as well if deep is true.
        /// </summary>
        /// <returns>The cloned StoryboardCollection instance.</returns>
        public virtual StoryboardCollection Clone(bool deep)
        {
            StoryboardCollection clone = new StoryboardCollection();
            foreach (Storyboard sb in this)
            {
                if (deep)
                {
                    // Deep clones keep the same SBID, so keys match the source collection.
                    clone.Add(sb.Clone(sb.SBID));
                }
                else
                {
                    clone.Add(sb);
                }
            }
            return clone;
        }

        /// <summary>
        /// Returns an array of storyboards representing the
        /// storyboard collection, or null if the collection is empty.
        /// If no LessonMap object is sent in, all storyboards are
        /// returned in an arbitrary order.  If a LessonMap object
        /// is sent in, the returned array will adhere to the
        /// sequence presented by the LessonMap object; if "includeAll"
        /// is true, the storyboards not on the map follow in an
        /// arbitrary order.
        /// </summary>
        public virtual Storyboard[] ToArray(LessonMap map = null, bool includeAll = true)
        {
            List<Storyboard> storyboards = new List<Storyboard>();

            // An empty collection gives null, not an empty array; ToSBIDArray passes that null on.
            if (this.Length == 0) return null;

            if (map == null)
            {
                foreach (Storyboard sb in this)
                {
                    storyboards.Add(sb);
                }
                return storyboards.ToArray();
            }
            else
            {
                // Mapped storyboards come first, in the order map.ToArray gives them. With
                // includeAll false, storyboards not on the map are left out.
                Storyboard[] mapSbs = map.ToArray(this);

                if (includeAll)
                {
                    // add in the mapped storyboards first
                    storyboards.AddRange(mapSbs);

                    // go through the full list of storyboards, searching for the ones not
                    // mapped
                    foreach (Storyboard sb in this)
                    {
                        // if the storyboard isn't found on the map, add it to list
                        if (!map.Contains(sb.SBID))
                        {
                            storyboards.Add(sb);
                        }
                    }

                    return storyboards.ToArray();
                }
                else
                {
                    return mapSbs;
                }
            }
        }

        public virtual string[] ToSBIDArray(LessonMap map = null, bool includeAll = true)
        {
            Storyboard[] storyboards = this.ToArray(map, includeAll);
            if (storyboards == null) return null;

            // local variables
            List<string> sbIds = new List<string>();

            foreach (Storyboard sb in storyboards)
            {
                sbIds.Add(sb.SBID);
            }

            return sbIds.ToArray();
        }

        public static StoryboardCollection FromXml(string value)
        {
            if (String.IsNullOrEmpty(value)) return new StoryboardCollection();

            // local variables
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.LoadXml(value);
            return FromXml(document.DocumentElement);
        }

        public static StoryboardCollection FromXml(System.Xml.XmlElement value)
        {
            // check for null
            if (value == null) return new StoryboardCollection();
            if (value.Name != "storyboards")	// check for a valid storyboards element
            {
                throw new ArgumentException("Value is not a <storyboards> element");
            }

            StoryboardCollection newCollection = new StoryboardCollection();

            // create storyboards
            foreach (System.Xml.XmlNode node in value.ChildNodes)
            {
                if ((node is System.Xml.XmlElement) && (node.Name == "storyboard"))
                {
                    // A storyboard whose sbid repeats replaces the earlier one through Add.
                    newCollection.Add(Storyboard.FromXml(node as System.Xml.XmlElement));
                }
            }

            return newCollection;
        }

        public virtual string ToXmlString(bool useEncodingValues = true)
        {
            return this.ToXml(new System.Xml.XmlDocument(), useEncodingValues).OuterXml;
        }

        public virtual System.Xml.XmlElement ToXml(System.Xml.XmlDocument document = null, bool useEncodingValues = true)
        {
            // ensure document exists
            if (document == null) document = new System.Xml.XmlDocument();

            // ensure the document preserves whitespace
            document.PreserveWhitespace = true;

            // Create a storyboard collection element
            System.Xml.XmlElement collectionElement = document.CreateElement("storyboards");

            // add each child storyboard - keep track of the number
            // of storyboards added as well
            int shortID = 0;
            // ShortID is renumbered 0 to n-1 in dictionary order, overwriting stored values. For
            // example, three storyboards get 0, 1 and 2, so shortid is always written after this
            // call.
            foreach (Storyboard sb in this.storyboards.Values)
            {
                sb.ShortID = shortID;

                // Append storyboard XML to the collection element
                collectionElement.AppendChild(sb.ToXml(document, useEncodingValues));
                shortID++;
            }

            return collectionElement;
        }
    }
}
