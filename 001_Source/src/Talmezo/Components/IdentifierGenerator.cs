using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Talmezo.Persistence;

namespace Talmezo.Components
{
    /// <summary>
    /// Makes storyboard identifiers that no storyboard of a lesson uses yet.
    /// </summary>
    internal class IdentifierGenerator
    {
        public string LessonID { get; protected set; }
        public Talmezo.DB.ContentDatabase ContentDB { get; protected set; }

        public IdentifierGenerator(string lessonID, Talmezo.DB.ContentDatabase contentDB)
        {
            LessonID = lessonID;
            ContentDB = contentDB;
        }

        /// <summary>
        /// Counts the trailing number of the identifier of storyboard sbid up, keeping its width, to the first identifier
        /// the lesson does not use. Without such a number: the lesson's identifier (else its title) and "_", from "001".
        /// </summary>
        public string GetNextIdentifier(string sbid)
        {
            Lesson lesson = ContentDB.Lessons.GetLesson(LessonID);

            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Storyboard sb in lesson.Storyboards)
                used.Add(sb.Identifier);

            string prefix = (String.IsNullOrEmpty(lesson.Identifier) ? lesson.Title : lesson.Identifier) + "_";
            string digits = "000";

            Storyboard current = lesson.Storyboards[sbid];
            Match match = (current == null) ? Match.Empty : Regex.Match(current.Identifier, @"^(.*?)(\d+)$");
            if (match.Success)
            {
                prefix = match.Groups[1].Value;
                digits = match.Groups[2].Value;
            }

            long number = long.Parse(digits);
            string identifier;
            do
            {
                identifier = prefix + (++number).ToString().PadLeft(digits.Length, '0');
            }
            while (used.Contains(identifier));

            return identifier;
        }
    }
}
