/*
 * Event data pairing a lesson ID with its updated XML. The constructor sets both once, and only
 * subclasses can change them afterwards.
 */
using System;

namespace Talmezo.Connect
{
    internal class UpdateLessonXmlEventArgs : EventArgs
    {
        public UpdateLessonXmlEventArgs(string lessonID, string lessonXml)
        {
            this.LessonID = lessonID;
            this.LessonXml = lessonXml;
        }

        public string LessonID { get; protected set; }
        public string LessonXml { get; protected set; }
    }
}
