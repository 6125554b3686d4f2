using System;

namespace Talmezo.Persistence
{
    public static class LessonTypesExtensions
    {
        /// <summary>
        /// parses a LessonTypes name as ToString writes it (case ignored); returns lessonType when the name is unknown
        /// </summary>
        public static LessonTypes FromString(this LessonTypes lessonType, string value)
        {
            LessonTypes parsed;
            // TryParse also accepts numeric strings such as "7". IsDefined rejects values outside
            // the enum, so these fall back to lessonType.
            if (!String.IsNullOrEmpty(value) && Enum.TryParse(value, true, out parsed) && Enum.IsDefined(typeof(LessonTypes), parsed))
                return parsed;
            return lessonType;
        }
    }
}
