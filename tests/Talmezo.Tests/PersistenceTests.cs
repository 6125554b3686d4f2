/*
 * Checks that lessons, storyboards, property collections and lesson descriptions keep their
 * contents through XML and through Duplicate, and how CourseMap answers questions about a lesson
 * tree. RichLesson builds one lesson with a property of each supported value type, a child
 * element, a nested node on the default map and a second map, and several tests share it as input.
 * The one test that changes the static PersistedPropertiesCollection.EncodingBias restores it in a
 * finally block.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using Talmezo.Persistence;
using Xunit;

namespace Talmezo.Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// Builds three storyboards, sb1 to sb3, with identifiers Intro_001 to Intro_003; sb1 gets
        /// every property kind, a location pointing at sb2 and sb3, and a child element whose
        /// target is sb3, references that Duplicate must later rewrite.
        /// </summary>
        private static Lesson RichLesson()
        {
            var lesson = TestDatabase.NewLesson("Intro", "INTRO", "Intro_001", "Intro_002", "Intro_003");
            var sb = lesson.Storyboards["sb1"];
            var props = sb.Properties;
            props.SetValue("bool", true);
            props.SetInt("int", 42);
            props.SetValue("float", 2.5);
            props.SetString("string", "line one\r\nline two");
            props.SetValue("date", new DateTime(2024, 5, 6, 7, 8, 9));
            props.SetValue("rect", new Rectangle(1, 2, 3, 4));
            props.SetValue("color", new ColorData("#FF112233"));
            props.SetValue("font", new FontData("Arial", 12, true, false, true));
            props.SetValue("asset", new AssetData("media/a.png", "a picture", "camera"));
            props.SetValue("location", new LocationData("sb2", "sb3", "default"));
            var nested = new PersistedPropertiesCollection("nested");
            nested.SetString("inner", "value");
            props.SetPPC("ppc", nested);
            var children = new ChildElementCollection("children");
            var ce = new ChildElement("button", "hotspot");
            ce.SetString("Text", "Press");
            ce.SetValue("target", new LocationData("sb3", "", ""));
            children.Add(ce);
            props.SetValue("cec", children);
            // Both strings are stored Base64 encoded; only the second has characters beyond ASCII.
            props.SetString("ascii", "plain text", EncodingTypes.Base64);
            props.SetString("utf8", "héllo ✓", EncodingTypes.Base64);
            // A clone goes into the storyboard's own children, so it is a separate object from the
            // one inside the "cec" property.
            sb.Children.Add((ChildElement)ce.Clone());

            // a nested node on the default map, and a second map
            XmlElement node = (XmlElement)lesson.Maps.DefaultMap.MapRoot.LastChild;
            // The extra node names sb1 a second time, inside the last node of the default map, so
            // that map has four entries for three storyboards.
            XmlElement child = node.OwnerDocument.CreateElement("node");
            child.SetAttribute("sbid", "sb1");
            node.AppendChild(child);
            // The review map holds sb3 alone.
            var review = new LessonMap("review");
            review.Append(lesson.Storyboards["sb3"]);
            lesson.Maps.Add(review);
            return lesson;
        }

        [Fact]
        public void LessonSurvivesXmlRoundTrip()
        {
            Lesson lesson = RichLesson();
            string xml = lesson.ToXmlString(true);
            Lesson back = Lesson.FromXml(xml);

            // Writing, parsing and writing again must give the same string, so the round trip
            // loses or reorders nothing.
            Assert.Equal(xml, back.ToXmlString(true));
            Assert.Contains("<encProp>", xml);
            Assert.Contains("enctype=\"utf8\"", xml);

            var props = back.Storyboards["sb1"].Properties;
            Assert.True(props.GetBoolean("bool", false));
            Assert.Equal(42, props.GetInt("int", 0));
            Assert.Equal(2.5, (double)props.GetValue("float"));
            Assert.Equal("line one\r\nline two", props.GetString("string", ""));
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), (DateTime)props.GetValue("date"));
            Assert.Equal(new Rectangle(1, 2, 3, 4), (Rectangle)props.GetValue("rect"));
            // Colors are compared by ARGB value because Color equality also compares whether a
            // color is a named one.
            Assert.Equal(Color.FromArgb(unchecked((int)0xFF112233)).ToArgb(), ((ColorData)props.GetValue("color")).Color.ToArgb());
            var font = (FontData)props.GetValue("font");
            // The five font fields are boxed into one array to compare them in one assertion.
            Assert.Equal(new object[] { "Arial", 12.0, true, false, true }, new object[] { font.FamilyName, font.EmSize, font.Bold, font.Italic, font.Underline });
            Assert.Equal("camera", props.GetAsset("asset", null).Source);
            Assert.Equal("sb3", props.GetLocation("location", null).EndPoint);
            Assert.Equal("value", props.GetPPC("ppc", null).GetString("inner", ""));
            Assert.Equal("Press", props.GetCEC("cec", null)[0].GetString("Text", ""));
            Assert.Equal("hotspot", back.Storyboards["sb1"].Children[0].ElementType);
            Assert.Equal("plain text", props.GetString("ascii", ""));
            Assert.Equal("héllo ✓", props.GetString("utf8", ""));

            Assert.Equal(2, back.Maps.Length);
            // Four default map entries: the three storyboards plus the nested node added in
            // RichLesson.
            Assert.Equal(4, back.Maps.DefaultMap.Length);
            Assert.True(back.Maps[1].Contains("sb3"));

            // storyboards without an sbid: the last one stands
            Lesson unnamed = Lesson.FromXml(xml.Replace("sbid=\"sb2\"", "").Replace("sbid=\"sb3\"", ""));
            // Removing the sbids of sb2 and sb3 leaves two storyboards with the same empty id;
            // they share one entry, so the count is sb1 plus one, 2.
            Assert.Equal(2, unnamed.Storyboards.Length);

            // text read as it stands when line endings are not to be fixed
            XmlElement asset = new XmlDocument().CreateElement("asset");
            asset.AppendChild(asset.OwnerDocument.CreateElement("description")).InnerText = "one\r\ntwo";
            // The last argument, false, keeps \r\n as it stands instead of changing line endings.
            Assert.Equal("one\r\ntwo", GenericMethods.GetChildElementInnerText(asset, "description", "", false));
        }

        [Fact]
        public void EncodingFollowsTheCallersChoiceAndTheBias()
        {
            var descriptions = new LessonDescriptionCollection();
            var description = new LessonDescription("A", "A", "A", LessonTypes.Lesson);
            description.Properties.SetString("secret", "plain", EncodingTypes.Base64);
            descriptions.Add(description);
            // ToXmlString(true) writes the encoded property as an encProp element; with false it
            // is written without one.
            Assert.Contains("<encProp>", descriptions.ToXmlString(true));
            Assert.DoesNotContain("<encProp>", descriptions.ToXmlString(false));

            // EncodingBias is static, so it is reset in finally even when an assertion fails.
            PersistedPropertiesCollection.EncodingBias = EncodingBiasTypes.CodePage1252;
            try
            {
                var props = new PersistedPropertiesCollection("properties");
                props.SetString("latin", "café", EncodingTypes.Base64);
                string xml = props.ToXmlString(true);
                // Under the CodePage1252 bias, "café" is written without a utf8 marker and still
                // reads back unchanged.
                Assert.DoesNotContain("utf8", xml);
                Assert.Equal("café", PersistedPropertiesCollection.FromXml(xml).GetString("latin", ""));
            }
            finally
            {
                PersistedPropertiesCollection.EncodingBias = EncodingBiasTypes.UTF8;
            }
        }

        [Fact]
        public void ChildElementsStayAtTheEndsOfTheirCollection()
        {
            var children = new ChildElementCollection("children");
            var first = new ChildElement("button", "first");
            var last = new ChildElement("button", "last");
            children.Add(first);
            children.Add(last);

            // Moving the first element back or the last one forward changes nothing; only MoveNext
            // on the first swaps the two.
            children.MovePrevious(first);
            children.MoveNext(last);
            Assert.Equal(new[] { first, last }, children);
            children.MoveNext(first);
            Assert.Equal(new[] { last, first }, children);
        }

        [Fact]
        public void StoryboardsFollowMapOrder()
        {
            Lesson lesson = RichLesson();
            // Order follows the map given: the default map gives sb1, sb2, sb3; the review map
            // puts its own sb3 first and, unless false is passed, the unmapped storyboards after
            // it in their order.
            Assert.Equal(new[] { "sb1", "sb2", "sb3" }, lesson.Storyboards.ToSBIDArray(lesson.Maps.DefaultMap));
            Assert.Equal(new[] { "sb3", "sb1", "sb2" }, lesson.Storyboards.ToSBIDArray(lesson.Maps[1]));
            Assert.Equal(new[] { "sb3" }, lesson.Storyboards.ToSBIDArray(lesson.Maps[1], false));
        }

        [Fact]
        public void DuplicateGivesNewIdsAndRewritesReferences()
        {
            Lesson lesson = RichLesson();
            lesson.Classification = "Internal";
            // The lesson's location property and child target point at other storyboards, so the
            // copy shows whether those references follow the new sbids.
            Lesson copy = lesson.Duplicate();

            Assert.NotEqual(lesson.LessonID, copy.LessonID);
            // No sbid of the copy may equal one of the original's.
            Assert.Empty(copy.Storyboards.ToSBIDArray().Intersect(lesson.Storyboards.ToSBIDArray()));

            string newSb2 = copy.Storyboards.ToArray().Single(sb => sb.Identifier == "Intro_002").SBID;
            string newSb3 = copy.Storyboards.ToArray().Single(sb => sb.Identifier == "Intro_003").SBID;
            Storyboard first = copy.Storyboards.ToArray().Single(sb => sb.Identifier == "Intro_001");
            Assert.Equal(newSb2, first.Properties.GetLocation("location", null).StartPoint);
            Assert.Equal(newSb3, first.Children[0].GetLocation("target", null).StartPoint);
            // The copied default map, resolved against the copy's storyboards, must yield as many
            // storyboards as the ids it orders, so no entry still names an old sbid.
            Assert.Equal(copy.Storyboards.ToSBIDArray(copy.Maps.DefaultMap).Length, copy.Maps.DefaultMap.ToArray(copy.Storyboards).Length);
            Assert.True(copy.Maps[1].Contains(newSb3));
            // The classification attribute is carried over to the copy.
            Assert.Contains("classification=\"Internal\"", copy.ToXmlString(true));

            // the original is left as it was
            Assert.Equal("sb2", lesson.Storyboards["sb1"].Properties.GetLocation("location", null).StartPoint);
        }

        [Fact]
        public void GettersReturnTheDefaultForMissingOrOtherTypes()
        {
            var props = new PersistedPropertiesCollection("properties");
            props.SetInt("number", 7);
            props.SetString("text", "seven");

            // Getters convert when they can (an int read as a string gives "7") and return the
            // given default when the key is missing or the value has another type.
            Assert.Equal("7", props.GetString("number", "fallback"));
            Assert.Equal("fallback", props.GetString("missing", "fallback"));
            Assert.Equal(-1, props.GetInt("text", -1));
            Assert.Equal(-1, props.GetInt("missing", -1));
            Assert.True(props.GetBoolean("missing", true));
            // Collection getters give back the null fallback passed here when the value is a
            // string.
            Assert.Null(props.GetPPC("text", null));
            Assert.Null(props.GetValue("missing"));
            // FromString maps the lower-case name "group"; an unknown name gives Unknown.
            Assert.Equal(LessonTypes.Group, LessonTypes.Unknown.FromString("group"));
            Assert.Equal(LessonTypes.Unknown, LessonTypes.Unknown.FromString("no such type"));
        }

        /// <summary> A tree as DBCourse.GetCourseMap builds it: A(A1(A1a), A2), B </summary>
        private static CourseMap Tree()
        {
            // AppendChild with an empty parent adds at the root; children keep their append order.
            var map = new CourseMap("course");
            map.AppendChild("", "A");
            map.AppendChild("", "B");
            map.AppendChild("A", "A1");
            map.AppendChild("A", "A2");
            map.AppendChild("A1", "A1a");
            return map;
        }

        [Fact]
        public void CourseMapAnswersByTheTree()
        {
            CourseMap map = Tree();

            var walk = new System.Collections.Generic.List<string>();
            // NextLinearOf returns "" after the last lesson, which ends the loop; the walk is
            // depth first, each parent before its children.
            for (string id = map.FirstLessonID(); id != ""; id = map.NextLinearOf(id)) walk.Add(id);
            Assert.Equal(new[] { "A", "A1", "A1a", "A2", "B" }, walk);

            Assert.Equal("A1", map.ParentOf("A1a"));
            Assert.Equal("", map.ParentOf("B"));
            // Indent counts from 0 at the root, so A1a under A1 under A is 2; SortPositionOf is
            // the zero-based place among siblings, A2 being A's second child.
            Assert.Equal(2, map.IndentLevelOf("A1a"));
            Assert.Equal(1, map.SortPositionOf("A2"));
            Assert.Equal("A", map.RelativeOf("A1a", RelativeLocations.TopAncestor));
            Assert.Equal("A1", map.RelativeOf("A1a", RelativeLocations.Parent));
            Assert.Equal("A2", map.RelativeOf("A1", RelativeLocations.NextSibling));
            // A2 is A's last child, so it has no next sibling; its linear predecessor is A1a, the
            // deepest lesson under A1, and A's last descendant in linear order is A2.
            Assert.Equal("", map.RelativeOf("A2", RelativeLocations.NextSibling));
            Assert.Equal("A1a", map.RelativeOf("A2", RelativeLocations.PreviousLinear));
            Assert.Equal("A2", map.RelativeOf("A", RelativeLocations.LastDescendant));
            // An id not in the map gives "" rather than an exception.
            Assert.Equal("", map.RelativeOf("unknown", RelativeLocations.Parent));
        }

        [Fact]
        public void DescriptionsFollowCourseMapOrder()
        {
            var descriptions = new LessonDescriptionCollection();
            foreach (string id in new[] { "B", "Z", "A2", "A", "A1a", "A1" })
                descriptions.Add(new LessonDescription(id, id, id, LessonTypes.Lesson));

            // Z is not in the tree: with false it is left out, and by default it comes after the
            // mapped lessons.
            Assert.Equal(new[] { "A", "A1", "A1a", "A2", "B" }, descriptions.ToLessonIDArray(Tree(), false));
            Assert.Equal("Z", descriptions.ToLessonIDArray(Tree()).Last());
        }
    }
}
