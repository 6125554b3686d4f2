using System.Text;
using System.Xml;
using System;
using System.Globalization;
using System.Windows;

namespace Talmezo.Persistence
{
    /// <summary>
    /// Contains generic object-oriented static and extension methods for general use.
    /// </summary>
    internal static class GenericMethods
    {

        /// <summary>
        /// Creates string representation of a new Guid object.
        /// </summary>
        /// <returns>A string representing a new GUID.</returns>
        public static string NewID() { return Guid.NewGuid().ToString("D"); }

        /// <summary>
        /// Retrieves the child element of the current element having a specified name.
        /// </summary>
        /// <param name="parent">The current element object.</param>
        /// <param name="nodeName">String representing the child node name.</param>
        /// <returns>The specified child element.</returns>
        public static XmlElement GetChildElement(XmlElement parent, string nodeName)
        {
            // nodeName is an XPath expression. An invalid expression, a null parent or a
            // non-element match ends in the catch, which returns null.
            try
            {
                return (XmlElement)parent.SelectSingleNode(nodeName);
            }
            catch { return null; }
        }

        /// <summary>
        /// Retrieves the position of the current element within its parent element.
        /// </summary>
        /// <param name="item">The current element.</param>
        /// <returns>The 1-based index of the current element.</returns>
        public static int GetRelativePosition(XmlElement item)
        {
            // Root or detached elements give -1. Positions are 1-based.
            if (item == null || GetParentElement(item) == null) return -1;

            //get node position
            int position = 1;
            // Only element siblings are counted; text and comment nodes are skipped.
            foreach (XmlNode node in GetParentElement(item).ChildNodes)
                if (node is XmlElement)
                {
                    // This compares references, so an equal-looking sibling does not match.
                    if ((object)node == (object)item) return position;
                    position++;
                }

            return -1;
        }

        /// <summary>
        /// Retrieves the parent element of the current element.
        /// </summary>
        /// <param name="element">The current element.</param>
        /// <returns></returns>
        public static XmlElement GetParentElement(XmlElement element)
        {
            // This returns null when the parent is the document itself or there is no parent.
            return element.ParentNode as XmlElement;
        }

        /// <summary>
        /// Retrieves the inner text of a child element having the specified name.
        /// </summary>
        /// <param name="parent">The current element object.</param>
        /// <param name="nodeName">The name of the child element to be targeted.</param>
        /// <param name="defaultValue">The default string value to be returned.</param>
        /// <param name="fixLineEndings">If set to true, will convert standard newline characters to windows-style linefeed pairs if they are incorrectly formatted.</param>
        /// <returns>A string represnting the text within the specified element.</returns>
        public static string GetChildElementInnerText(XmlElement parent, string nodeName, string defaultValue, bool fixLineEndings)
        {
            XmlElement child = GetChildElement(parent, nodeName);
            // A missing child returns defaultValue unchanged, without any line-ending fix. An
            // empty child gives "".
            if (child == null) return defaultValue;

            string value = SafeString(child.InnerText);
            if (fixLineEndings) value = FixLineEndings(value);
            return value;
        }

        /// <summary>
        /// Replaces all occurences of the specified string within the target string.
        /// </summary>
        /// <param name="str">The target string object.</param>
        /// <param name="oldValue">The old value to be replaced.</param>
        /// <param name="newValue">The new replacement value.</param>
        /// <param name="comparison">A string comparison value.</param>
        /// <returns>A string representing the changes made to the target.</returns>
        public static string ReplaceAll(string str, string oldValue, string newValue, StringComparison comparison = StringComparison.CurrentCultureIgnoreCase)
        {
            // The default comparison ignores case. Scanning resumes after each replacement, so
            // matches never overlap and inserted text is not rescanned: replacing "aa" with "a" in
            // "aaaa" gives "aa".
            StringBuilder sb = new StringBuilder();

            int previousIndex = 0;
            int index = str.IndexOf(oldValue, comparison);
            while (index != -1)
            {
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                sb.Append(newValue);
                index += oldValue.Length;

                previousIndex = index;
                index = str.IndexOf(oldValue, index, comparison);
            }
            sb.Append(str.Substring(previousIndex));

            return sb.ToString();
        }

        /// <summary>
        /// Convert an object value into a Boolean, returning a default value if the conversion fails.
        /// </summary>
        /// <param name="value">The object to convert.</param>
        /// <param name="defaultValue">The default value to use if the conversion fails.</param>
        /// <returns>A Boolean value.</returns>
        public static bool SafeBoolean(Object value, bool defaultValue = false)
        {
            try
            {
                if (value == null) return defaultValue;
                // The listed words are matched after lower-casing with the current culture.
                // Anything else goes to Convert.ToBoolean: an int 2 gives true, and "maybe" throws
                // and returns defaultValue.
                switch (value.ToString().ToLower())
                {
                    case "1":
                    case "-1":
                    case "true":
                    case "on":
                    case "yes":
                        return true;
                    case "0":
                    case "false":
                    case "off":
                    case "no":
                        return false;
                    // An empty string is treated as "not set".
                    case "":
                        return defaultValue;
                    default:
                        return Convert.ToBoolean(value);
                }
            }
            catch 
            { return defaultValue; }
        }

        /// <summary>
        /// Convert an object value into an integer, returning a default value if the conversion fails.
        /// </summary>
        /// <param name="value">The object to convert.</param>
        /// <param name="defaultValue">The default value to use if the conversion fails.</param>
        /// <returns>An integer value.</returns>
        public static int SafeInt(object value, int defaultValue = 0)
        {
            // Convert.ToInt32(null) returns 0, not defaultValue. Strings are parsed with the
            // current culture, and doubles are rounded to even, so 2.5 gives 2 and 3.5 gives 4.
            try { return Convert.ToInt32(value); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Convert an object value into an double, returning a default value if the conversion fails.
        /// </summary>
        /// <param name="value">The object to convert.</param>
        /// <param name="defaultValue">The default value to use if the conversion fails.</param>
        /// <returns>A double value.</returns>
        public static double SafeDouble(object value, double defaultValue = 0)
        {
            // Null gives 0, not defaultValue. Strings are parsed with the current culture.
            try { return Convert.ToDouble(value); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Convert an object value into a string, returning a default value if the conversion fails.
        /// </summary>
        /// <param name="value">The object to convert.</param>
        /// <param name="defaultValue">The default value to use if the conversion fails.</param>
        /// <param name="fixLineEndings">When true, fixes all non-standard caret-linefeed pairs.</param>
        /// <returns>A string value.</returns>
        public static string SafeString(object value, string defaultValue = "", bool fixLineEndings = false)
        {
            try
            {
                if (fixLineEndings)
                {
                    StringBuilder text = new StringBuilder((string)value);
                    text = text.Replace("\n", "\r\n");  //first fix it so that all linefeeds are two-character
                    text = text.Replace("\r\r\n", "\r\n");  //second fix it so that we didn't create three-character (when there actually were two-char)
                    return text.ToString();
                }

                // Convert.ToString(null) returns "".
                return Convert.ToString(value);
            }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Forces the string to have caret-linefeed pairs, rather than just linefeeds.
        /// </summary>
        /// <param name="source">The source string.</param>
        /// <returns>A string representing the fix.</returns>
        public static string FixLineEndings(string source)
        {
            try
            {
                // For example, "a\nb\r\nc" becomes "a\r\nb\r\r\nc" after the first step and
                // "a\r\nb\r\nc" after the second. A lone "\r" is left as it is, and null gives "".
                StringBuilder text = new StringBuilder(source);
                text = text.Replace("\n", "\r\n");  //first fix it so that all linefeeds are two-character
                text = text.Replace("\r\r\n", "\r\n");  //second fix it so that we didn't create three-character (when there actually were two-char)
                return text.ToString();
            }
            catch { return source; }
        }

        /// <summary>
        /// Try to parse a date value from the given string.
        /// </summary>
        /// <param name="value">The object to convert.</param>
        /// <param name="defaultValue">The default value to use if the conversion fails.</param>
        /// <returns>A DateTime value.</returns>
        public static DateTime SafeDate(Object value, DateTime defaultValue)
        {
            try
            {
                // The parses are tried in order and the first success wins, so the current culture
                // decides ambiguous day and month order. NoCurrentDateDefault makes a time-only
                // string take the minimum date instead of today's.
                String dateString = SafeString (value);
                DateTime parsed;
                if (DateTime.TryParse(dateString, out parsed)) return parsed;
                if (DateTime.TryParse(dateString, new CultureInfo("en-US", false), DateTimeStyles.NoCurrentDateDefault, out parsed)) return parsed;
                if (DateTime.TryParseExact(dateString, "ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out parsed)) return parsed;
                return defaultValue;
            }
            catch { return defaultValue;  }
        }

    }

}
