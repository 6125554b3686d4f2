/*
 * Turns lessons and storyboards into XmlDocument objects whose layout is controlled by
 * XmlOutputFlags. The flags come either from DefaultFlags or from the "Export" child collection of
 * the project properties. Every GetFormattedXml overload first settles on a flags value and, for a
 * lesson or storyboard, serializes it to an XML string. It then hands that string to the string
 * overload, which reindents the XML and rebuilds the declaration. AddLessonTokensIfNeeded works
 * apart from these: it changes the lesson's own properties rather than any returned document.
 */
using System;
using System.Xml;
using System.Text;

using Talmezo.Persistence;
using Talmezo.DB;

namespace Talmezo.Components
{
    internal class XmlFormatter
    {
        /// <summary>
        /// Public, static and not readonly, so assigning it changes the fallback for every later
        /// call in the process; IncludeLessonTokens is not among these bits, so with defaults no
        /// token collection is added.
        /// </summary>
        public static XmlOutputFlags DefaultFlags = XmlOutputFlags.DontEncodeProperties | XmlOutputFlags.Prettyprint | XmlOutputFlags.IncludeProcessingInstructions;

        /// <summary>
        /// Reads the stored integer under "LessonXMLOutputFlags" in the "Export" sub-collection,
        /// with the second argument of each getter acting as the fallback. The integer is cast
        /// straight to the enum, so any stored number is accepted as flags, including bits no named
        /// flag uses.
        /// </summary>
        public static XmlOutputFlags GetXmlOutputFlags(PersistedPropertiesCollection projectProps)
        {
            // if no project properties are provided, create a new properties collection
            // it will use the default values
            if (projectProps == null)
            {
                projectProps = new PersistedPropertiesCollection("properties");
            }

            // get the XmlOutputFlags from the project properties
            var exportProps = projectProps.GetPPC("Export", new PersistedPropertiesCollection("properties"));
            // Convert.ToInt32 gives the enum's underlying integer, so the default is stored in the
            // same integer form that the lookup returns.
            var returnFlags = (XmlOutputFlags)exportProps.GetInt("LessonXMLOutputFlags", Convert.ToInt32(DefaultFlags));

            // return the XmlOutputFlags
            return returnFlags;
        }

        /// <summary>
        /// Returns at once unless the resolved flags contain IncludeLessonTokens. Otherwise a
        /// Detokenizer built from the lesson's ID and the database supplies fourteen token values,
        /// each defaulting to an empty string. These are stored unencoded in a new "Tokens"
        /// collection and attached under that name to lesson.Properties.
        /// </summary>
        public static void AddLessonTokensIfNeeded(Persistence.Lesson lesson, ContentDatabase contentDB, PersistedPropertiesCollection projectProps)
        {
            var flags = GetXmlOutputFlags(projectProps);
            if (!ShouldIncludeLessonTokens(flags)) return;

            var detokenizer = new Detokenizer(lesson.LessonID, contentDB);

            // create a Tokens child PPC and add all token values to it

            PersistedPropertiesCollection ppc = new PersistedPropertiesCollection("Tokens");

            ppc.SetString("DatabaseTitle", detokenizer.Tokens.GetString("%DATABASE_TITLE%", ""), EncodingTypes.None);      
            ppc.SetString("LessonID", detokenizer.Tokens.GetString("%LESSON_ID%", ""), EncodingTypes.None);
            ppc.SetString("LessonTitle", detokenizer.Tokens.GetString("%LESSON_TITLE%", ""), EncodingTypes.None);
            ppc.SetString("LessonIdentifier", detokenizer.Tokens.GetString("%LESSON_IDENTIFIER%", ""), EncodingTypes.None);
            ppc.SetString("LessonTitlePath", detokenizer.Tokens.GetString("%LESSON_TITLE_PATH%", ""), EncodingTypes.None);
            ppc.SetString("LessonIdentifierPath", detokenizer.Tokens.GetString("%LESSON_IDENTIFIER_PATH%", ""), EncodingTypes.None);
            ppc.SetString("ParentTitle", detokenizer.Tokens.GetString("%PARENT_TITLE%", ""), EncodingTypes.None);
            ppc.SetString("ParentIdentifier", detokenizer.Tokens.GetString("%PARENT_IDENTIFIER%", ""), EncodingTypes.None);
            ppc.SetString("ParentTitlePath", detokenizer.Tokens.GetString("%PARENT_TITLE_PATH%", ""), EncodingTypes.None);
            ppc.SetString("ParentIdentifierPath", detokenizer.Tokens.GetString("%PARENT_IDENTIFIER_PATH%", ""), EncodingTypes.None);
            ppc.SetString("TopTitle", detokenizer.Tokens.GetString("%TOP_TITLE%", ""), EncodingTypes.None);
            ppc.SetString("TopIdentifier", detokenizer.Tokens.GetString("%TOP_IDENTIFIER%", ""), EncodingTypes.None);
            ppc.SetString("TopTitlePath", detokenizer.Tokens.GetString("%TOP_TITLE_PATH%", ""), EncodingTypes.None);
            ppc.SetString("TopIdentifierPath", detokenizer.Tokens.GetString("%TOP_IDENTIFIER_PATH%", ""), EncodingTypes.None);

            // add the Token PPC to the Properties PPC

            lesson.Properties.SetPPC("Tokens", ppc, EncodingTypes.None);
        }

        /// <summary>
        /// Lesson overloads: default flags, flags read from project properties, or explicit flags;
        /// all three end in the string overload below.
        /// </summary>
        public static XmlDocument GetFormattedXml(Lesson lesson)
        {
            return GetFormattedXml(lesson, DefaultFlags);
        }

        public static XmlDocument GetFormattedXml(Lesson lesson, PersistedPropertiesCollection projectProps)
        {
            return GetFormattedXml(lesson, GetXmlOutputFlags(projectProps));
        }

        public static XmlDocument GetFormattedXml(Lesson lesson, XmlOutputFlags flags)
        {
            // The second ToXmlString argument is true only when DontEncodeProperties is clear, so
            // the default flags serialize without encoding.
            return GetFormattedXml(lesson.ToXmlString(false, ShouldUseEncodingValues(flags)), flags);
        }

        public static XmlDocument GetFormattedXml(Storyboard sb)
        {
            return GetFormattedXml(sb, DefaultFlags);
        }

        public static XmlDocument GetFormattedXml(Storyboard sb, PersistedPropertiesCollection projectProps)
        {
            return GetFormattedXml(sb, GetXmlOutputFlags(projectProps));
        }

        public static XmlDocument GetFormattedXml(Storyboard sb, XmlOutputFlags flags)
        {
            return GetFormattedXml(sb, flags, false);
        }

        public static XmlDocument GetFormattedXml(Storyboard sb, bool createLesson)
        {
            return GetFormattedXml(sb, DefaultFlags, createLesson);
        }

        public static XmlDocument GetFormattedXml(Storyboard sb, PersistedPropertiesCollection projectProps, bool createLesson)
        {
            return GetFormattedXml(sb, GetXmlOutputFlags(projectProps), createLesson);
        }

        /// <summary>
        /// With createLesson the storyboard is wrapped in a new Lesson named after its title,
        /// appended to that lesson's default map and storyboard list, and formatted as a lesson;
        /// the storyboard object itself becomes referenced by that lesson. Without it, the
        /// storyboard is serialized on its own.
        /// </summary>
        public static XmlDocument GetFormattedXml(Storyboard sb, XmlOutputFlags flags, bool createLesson)
        {
            if (createLesson)
            {
                var lesson = new Lesson(sb.Title, true);
                lesson.Maps.DefaultMap.Append(sb);
                lesson.Storyboards.Add(sb);
                return GetFormattedXml(lesson, flags);
            }
            else
            {
                return GetFormattedXml(sb.ToXmlString(ShouldUseEncodingValues(flags)), flags);
            }
        }

        /// <summary>
        /// Parses the source, rewrites it through an XmlWriter (tab-indented only when Prettyprint
        /// is set) and parses the rewritten text again. Any leading declaration is then dropped,
        /// and a utf-8 declaration is added only when IncludeProcessingInstructions is set.
        /// </summary>
        public static XmlDocument GetFormattedXml(string sourceXml, XmlOutputFlags flags)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            StringBuilder sb = new StringBuilder();

            // This first load runs with PreserveWhitespace still false, so insignificant
            // whitespace from the source is discarded before the rewrite.
            xmlDoc.LoadXml(sourceXml);

            // clean up the white space created by encode/decode
            xmlWriterSettings.Indent = ShouldPrettyPrint(flags);
            xmlWriterSettings.IndentChars = "\t";
            xmlWriterSettings.Encoding = System.Text.Encoding.UTF8;
            XmlWriter writer = XmlWriter.Create(sb, xmlWriterSettings);
            xmlDoc.WriteTo(writer);
            writer.Flush();
            writer.Close();
            // Set before the second load so the indentation just written survives as whitespace
            // nodes in the returned document.
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(sb.ToString());
            // Whatever declaration the rewritten text begins with is removed, so at most one
            // declaration remains: the one built below.
            if (xmlDoc.FirstChild != null)
            {
                if (xmlDoc.FirstChild is XmlDeclaration)
                {
                    xmlDoc.RemoveChild(xmlDoc.FirstChild);
                }
            }

            if (ShouldIncludeProcessingInstructions(flags))
            {
                // add back the xml declaration
                var pi = xmlDoc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                xmlDoc.InsertBefore(pi, xmlDoc.FirstChild);
            }

            return xmlDoc;
        }

        /// <summary>
        /// Inverted test: returns true only when DontEncodeProperties is absent.
        /// </summary>
        protected static bool ShouldUseEncodingValues(XmlOutputFlags flags)
        {
            return (flags & XmlOutputFlags.DontEncodeProperties) == 0;
        }

        protected static bool ShouldPrettyPrint(XmlOutputFlags flags)
        {
            return (flags & XmlOutputFlags.Prettyprint) != 0;
        }

        protected static bool ShouldIncludeProcessingInstructions(XmlOutputFlags flags)
        {
            return (flags & XmlOutputFlags.IncludeProcessingInstructions) != 0;
        }

        protected static bool ShouldIncludeLessonTokens(XmlOutputFlags flags)
        {
            return (flags & XmlOutputFlags.IncludeLessonTokens) != 0;
        }
    }
}
