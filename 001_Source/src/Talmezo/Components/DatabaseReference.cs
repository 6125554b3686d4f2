/*
 * Keeps a record of one content database, identified by title, location and type, along with the
 * lessons opened from it, and saves that record to JSON and reads it back. An instance is built
 * either from a live ContentDatabase or from JSON written by ToJson, and subclasses may override
 * the type, the matching and the lesson handling. Matching against a database or another reference
 * needs the types to be equal and compares title and location without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talmezo.DB;
using Talmezo.Persistence;

namespace Talmezo.Components
{
    abstract class DatabaseReference
    {
        public string Title { get; protected set; }
        public string Location { get; protected set; }
        public bool SupportsIdentifier { get; protected set; }

        public virtual DatabaseTypes DatabaseType { get; protected set; } = DatabaseTypes.Unknown;
        /// <summary>
        /// Starts as the construction time; the JSON constructor replaces it with the stored value.
        /// </summary>
        public DateTime LastAccessed { get; protected set; } = DateTime.Now;
        /// <summary>
        /// Every entry added by this class is created with, or re-pointed to, this instance as its
        /// owning database reference.
        /// </summary>
        protected internal List<LessonReference> lessonReferences = new List<LessonReference>();

        protected internal DatabaseReference(ContentDatabase database)
        {
            Title = database.Title;
            Location = database.Location;
            try
            {
                // Reads a boolean from the course's "general" project properties and falls back to
                // false when the key is absent; any exception during the lookup gives true
                // instead.
                SupportsIdentifier = database.Course.GetProjectProperties()
                    .GetPPC("general", new PersistedPropertiesCollection("properties"))
                    .GetBoolean("SuppportsIdentifier", false);
            }
            catch
            {
                SupportsIdentifier = true;
            }
        }
        protected internal DatabaseReference(JObject json)
        {
            Title = (string)json["title"];
            Location = (string)json["location"];
            // The stored "databasetype" value is not read here, so DatabaseType keeps its default
            // or a subclass's override.
            SupportsIdentifier = (bool)json["supportsidentifier"];
            LastAccessed = (DateTime)json["lastaccessed"];
            foreach (JObject jsonReference in (JArray)json["lessons"])
            {
                lessonReferences.Add(new LessonReference(jsonReference, this));
            }
        }
        protected internal virtual JObject ToJson()
        {
            JObject json = new JObject
            {
                { "title", Title },
                { "location", Location },
                { "supportsidentifier", SupportsIdentifier },
                { "databasetype", (int)DatabaseType },
                { "lastaccessed", LastAccessed }
            };
            JArray lessons = new JArray();
            foreach (LessonReference reference in lessonReferences)
            {
                lessons.Add(reference.ToJson());
            }
            json["lessons"] = lessons;
            return json;
        }

        protected internal virtual bool IsReferenceOf(ContentDatabase database)
        {
            // Example: a database titled "Docs" at "/Data" matches a reference titled "docs" at
            // "/data" when both have the same DatabaseType.
            return database != null
                && database.DatabaseType == DatabaseType
                && database.Title.ToLower() == Title.ToLower()
                && database.Location.ToLower() == Location.ToLower();
        }
        protected internal virtual bool IsReferenceOf(DatabaseReference reference)
        {
            return reference != null
                && reference.DatabaseType == DatabaseType
                && reference.Title.ToLower() == Title.ToLower()
                && reference.Location.ToLower() == Location.ToLower();
        }

        protected internal virtual void Add(Lesson lesson)
        {
            // Removing first means adding a lesson again replaces its earlier entry rather than
            // adding a duplicate.
            Remove(lesson);
            lessonReferences.Add(new LessonReference(lesson, this));
        }
        protected internal virtual void Remove(Lesson lesson)
        {
            IEnumerable<LessonReference> query = lessonReferences
                .Where(reference => reference.IsReferenceOf(lesson, this));

            // Drops every entry that LessonReference.IsReferenceOf matches for this database, not
            // only the first one.
            lessonReferences.RemoveAll(x => query.Contains(x));
        }
        protected internal virtual void Remove(LessonReference lesson)
        {
            IEnumerable<LessonReference> query = lessonReferences
                .Where(reference => reference.IsReferenceOf(lesson, this));

            lessonReferences.RemoveAll(x => query.Contains(x));
        }
        protected internal virtual void ReplaceLessonReferences(IEnumerable<LessonReference> references)
        {
            lessonReferences.Clear();
            foreach (LessonReference reference in references)
            {
                // Each incoming reference is re-pointed to this database, and the previous entries
                // are discarded.
                reference.DatabaseReference = this;
                lessonReferences.Add(reference);
            }
        }

        public virtual List<LessonReference> GetLessonReferences()
        {
            // The result is a new list, most recently accessed first, so sorting or editing it
            // leaves the stored list unchanged, though the reference objects are shared.
            return new List<LessonReference>(
                from reference in lessonReferences
                orderby reference.LastAccessed descending
                select reference);
        }
    }
}
