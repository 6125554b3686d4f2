using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Collections.ObjectModel;
using Talmezo.Persistence;

namespace Talmezo.DB
    {
    /// <summary>
    /// This class expoes methodology for saving/loading lesson databases.
    /// </summary>
    public class DBLessons 
        {
        #region Construction
        /// <summary>
        /// Initializes the current instance. Should be created by the database when opened.
        /// </summary>
        protected internal DBLessons (ContentDatabase db)
            {
            // Every method opens its own connection through this database, so it is required at
            // construction.
            if (db == null)
                throw new Exception ("[db] cannot be null");
            Database = db;
            }
        #endregion
        #region Properties
        /// <summary>
        /// The database wrapper in which this instance is contained.
        /// </summary>
        public ContentDatabase Database { get; protected set; }
        #endregion
        #region Public Methods

        /// <summary>
        /// Gets a count of the lessons present in the database.
        /// This provides a quicker way to determine the number of lessons
        /// than retrieving all the lesson descriptions (GetDescriptions).
        /// </summary>
        public int GetLessonCount ()
            {
            string sql = "SELECT Count(*) AS LessonCount FROM talmezoLessons";
            int count = 0;
            // Each call opens and disposes its own connection, so no connection or reader outlives
            // the method.
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    // The Count(*) result has the same Int32 requirement. An empty table gives 0.
                    count = (int)cmd.ExecuteScalar();
                    }
                }
            return count;
            }

        /// <summary>
        /// This method returns the descriptions of the lessons in the database it
        /// is executed upon. The descriptions include Title, identifier, Lesson ID, 
        /// Lesson Type, and Properties. The lack of a lesson exam is the only reason 
        /// for not including the entire lesson via GetLessons  () versus returning just 
        /// their descriptions. 
        /// </summary>
        /// <remarks>
        /// The description list is in the same order as the lessons
        /// that are stored in the current database.
        /// </remarks>
        public ReadOnlyCollection<LessonDescription> GetDescriptions ()
            {
            string sql = "SELECT lessonTitle, lessonIdentifier,  lessonID, lessonType, lessonProperties FROM talmezoLessons";
            List<LessonDescription> lessonDescriptions = new List<LessonDescription>();
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                        {
                        while (reader.Read())
                            {
                            try
                                {
                                // Reading column 4 as a string can fail, for example GetString
                                // throws on a DBNull lessonProperties value. The catch then adds
                                // the same lesson without properties instead of aborting the whole
                                // list. The catch takes any exception, and if columns 0 to 3 are
                                // the problem, the second attempt throws out of the method.
                                lessonDescriptions.Add(new LessonDescription (reader.GetString(0), reader.GetString(1), reader.GetString(2), (LessonTypes)reader.GetInt32 (3), reader.GetString (4)));
                                }
                            catch
                                {
                                lessonDescriptions.Add(new LessonDescription (reader.GetString(0), reader.GetString(1), reader.GetString(2), (LessonTypes)reader.GetInt32 (3)));
                                }
                            }
                        return new ReadOnlyCollection<LessonDescription>(lessonDescriptions);
                        }
                    }
                }
            }

        /// <summary>
        /// Returns the lesson descriptions present in the current database. Setting
        /// <paramref name="includeProperties" /> to false returns descriptions NOT 
        /// containing properties. This allows this method to load descriptions into 
        /// memory that consume significanlty less memory then they would otherwise 
        /// without having to load a large amount of chunk of data (Properties) for 
        /// each lesson (e.g. When you need only minimal data).
        /// </summary>
        /// <param name="includeProperties">If false, returns descriptions Not containing properties.</param>
        public ReadOnlyCollection<LessonDescription> GetDescriptions (bool includeProperties)
            {
            // The parameterless overload already reads lessonProperties, so only the no-properties
            // case needs its own query.
            if (includeProperties)
                return GetDescriptions ();

            string sql = "SELECT lessonTitle, lessonIdentifier,  lessonID, lessonType FROM talmezoLessons";
            List<LessonDescription> lessonDescriptions = new List<LessonDescription>();
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                        {
                        while (reader.Read())
                            lessonDescriptions.Add(new LessonDescription (reader.GetString(0), reader.GetString(1), reader.GetString(2), (LessonTypes)reader.GetInt32 (3)));
                        return new ReadOnlyCollection<LessonDescription>(lessonDescriptions);
                        }
                    }
                }
            }

        /// <summary>
        /// Gets the lesson descriptions found in the current database that are contained in the
        /// specified course <paramref name="map" />. This is often used to filter available lessons
        /// when opening a new course.  
        /// </summary>
        /// <remarks>
        /// The descriptions include Title, identifier, Lesson ID, Lesson Type, and Properties.
        /// </remarks>   
        public ReadOnlyCollection<LessonDescription> GetDescriptions (CourseMap map)
            {
            // A null map means no filter, so every lesson is returned with its properties.
            if (map == null)
                return GetDescriptions ();

            string sql = "SELECT lessonTitle, lessonIdentifier,  lessonID, lessonType, lessonProperties FROM talmezoLessons";
            List<LessonDescription> lessonDescriptions = new List<LessonDescription>();
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                        {
                        while (reader.Read())
                            {
                            // The map filter runs in memory on lessonID (column 2). Every row of
                            // the table is still read, and rows whose ID is not in the map are
                            // skipped before their other columns are converted.
                            if (map.Contains (reader.GetString(2)))
                                {
                                try
                                    {
                                    // This is the same fallback as the unfiltered overload: an
                                    // unreadable properties column yields a description without
                                    // properties rather than an exception.
                                    lessonDescriptions.Add(new LessonDescription (reader.GetString(0), reader.GetString(1), reader.GetString(2), (LessonTypes)reader.GetInt32 (3), reader.GetString (4)));
                                    } 
                                catch
                                    {
                                    lessonDescriptions.Add(new LessonDescription (reader.GetString(0), reader.GetString(1), reader.GetString(2), (LessonTypes)reader.GetInt32 (3)));
                                    } 
                                }
                            }
                        return new ReadOnlyCollection<LessonDescription>(lessonDescriptions);
                        }
                    }
                }
            }

        /// <summary>
        /// Gets a readonly collection containing descriptions contained in the
        /// specified course <paramref name="map" />. Specifying a value of false 
        /// for parameter <paramref name="includeProperties" /> returns descriptions 
        /// without any of the description's properties.
        /// </summary>
        /// <param name="includeProperties">If false, the "Properties" field of each description is ignored.</param>
        public ReadOnlyCollection<LessonDescription> GetDescriptions (CourseMap map, bool includeProperties)
            {
            // The map is checked before includeProperties. With no map, the call goes to the
            // unfiltered overload, which still honours includeProperties. With a map and
            // includeProperties true, the filtered full overload is used. Only the case of a map
            // without properties reaches the query below.
            if (map == null)
                return GetDescriptions (includeProperties);
            if (includeProperties)
                return GetDescriptions (map);

            string sql = "SELECT lessonTitle, lessonIdentifier,  lessonID, lessonType FROM talmezoLessons";
            List<LessonDescription> lessonDescriptions = new List<LessonDescription>();
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                        {
                        while (reader.Read())
                            {
                            if (map.Contains (reader.GetString(2)))
                                lessonDescriptions.Add(new LessonDescription (reader.GetString(0), reader.GetString(1), reader.GetString(2), (LessonTypes)reader.GetInt32 (3)));
                            }
                        return new ReadOnlyCollection<LessonDescription>(lessonDescriptions);
                        }
                    }
                }
            }

        /// <summary>
        /// Returns true if the lesson identified by <paramref name="description" /> exists
        /// within the current database; otherwise false.
        /// </summary>
        public bool Exists (LessonDescription description)
            {
            if (description == null)
                return false;

            return Exists (description.LessonID);
            }

        /// <summary>
        /// Returns true if the specified lesson description exists
        /// within the current database; otherwise false.
        /// </summary>
        public bool Exists (Lesson lesson)
            {
            if (lesson == null)
                return false;

            return Exists (lesson.LessonID);
            }

        /// <summary>
        /// Returns true if a lesson identified by <paramref name="lessonID" />
        /// exists in the current database; otherwise false.
        /// </summary>
        public bool Exists (string lessonID)
            {
            // A null or empty ID returns false without opening a connection.
            if (String.IsNullOrEmpty(lessonID))
                return false;

            string sql = "SELECT Count(*) AS LessonCount FROM talmezoLessons WHERE (lessonID = ?)";
            int count = 0;
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    // The unboxing cast requires the provider to return Int32 for Count(*); any
                    // other numeric type throws InvalidCastException.
                    count = (int)cmd.ExecuteScalar();
                    }
                }

            return (count > 0);
            }

        /// <summary>
        /// Adds the specified lesson to the current database. 
        /// </summary>
        /// <param name="lesson">The lesson to add to the database.</param>
        /// <param name="lessonType">Specifies the "lesson type" of the lesson being added.
        /// The lesson type is used for internal purposes and is typically the default of
        /// LessonTypes.Lesson or LessonTypes.Exam.</param>
        public void Add (Lesson lesson, LessonTypes lessonType = LessonTypes.Lesson)
            {
            // The position columns get fixed starting values: an empty parentID, indent 0 and
            // sortPosition -1. lessonData holds the full lesson XML and guideData starts empty.
            // The lesson must not be null, since it is dereferenced directly.
            Add (lesson.LessonID, lesson.Title, lesson.Identifier, "", 0, -1, (int)lessonType,
                 lesson.Properties.ToXmlString (true), lesson.ToXmlString (false, true), "");
            }

        /// <summary>
        /// Adds a lesson description to the current database.
        /// </summary>
        public void Add (LessonDescription description)
            {
            // A description carries no lesson body, so lessonData is stored as an empty string.
            // GetLesson on such a row passes that empty string to Lesson.FromXml.
            Add (description.LessonID, description.Title, description.Identifier, "", 0, -1, (int)description.LessonType,
                 description.Properties.ToXmlString (true), "", "");
            }

        /// <summary>
        /// Adds a new lesson to the current database with the specified
        /// attributes.
        /// </summary>
        /// <param name="lessonType">Specifies the lesson type of the lesson being added (lesson or exam).</param>
        public void Add (string lessonID, string title, string identifier, LessonTypes lessonType)
            {
            // Properties, data and guide data are all stored as empty strings, not as database
            // nulls.
            Add (lessonID, title, identifier, "", 0, -1, (int)lessonType, "", "", "");
            }

        /// <summary>
        /// Adds a new lesson to the current database with the specified
        /// attributes.
        /// </summary>
        /// <remarks>
        /// This method exists for legacy purpse only. It is generally more suiteable to call
        /// one of the other overloads. 
        /// </remarks>
        public void Add (string lessonID, string title, string identifier, string parentID, int indentLevel, 
                         int sortPosition, int lessonType, string lessonProperties, string lessonData, string guideData = "")
            {
            string sql = "INSERT INTO talmezoLessons " +
                         "(lessonID, lessonTitle, lessonIdentifier, parentID, indentLevel, sortPosition, lessonType, lessonProperties, lessonData, guideData) " +
                         "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
            // Only guideData is turned from null into an empty string. The other string arguments
            // reach the provider exactly as given.
            if (guideData == null)
                guideData = "";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Clear();
                    // OleDb binds each "?" by its position, not by the parameter name, so these
                    // Add calls must follow the column list of the INSERT exactly. The "@" names
                    // are only labels, and swapping two lines of compatible type stores the values
                    // in each other's columns without any error.
                    cmd.Parameters.Add ("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    cmd.Parameters.Add ("@lessonTitle", OleDbType.VarWChar, 255).Value = title;
                    cmd.Parameters.Add ("@lessonIdentifier", OleDbType.VarWChar, 255).Value = identifier;
                    cmd.Parameters.Add ("@parentID", OleDbType.VarWChar, 50).Value = parentID;
                    cmd.Parameters.Add ("@indentLevel", OleDbType.Integer).Value = indentLevel;
                    cmd.Parameters.Add ("@sortPosition", OleDbType.Integer).Value = sortPosition;
                    cmd.Parameters.Add ("@lessonType", OleDbType.Integer).Value = lessonType;
                    cmd.Parameters.Add ("@lessonProperties", OleDbType.LongVarWChar).Value = lessonProperties;
                    cmd.Parameters.Add ("@lessonData", OleDbType.LongVarWChar).Value = lessonData;
                    cmd.Parameters.Add ("@guideData", OleDbType.LongVarWChar).Value = guideData;

                    cmd.ExecuteNonQuery();
                    }
                }
            }
        /// <summary>
        /// Removes the specified lesson from the database.
        /// </summary>
        public void Remove (Lesson lesson)
            {
            // A null lesson is ignored, and no connection is opened.
            if (lesson != null)
                Remove (lesson.LessonID);
            }

        /// <summary>
        /// Removes the lesson identified by the specified description,
        /// if present, from the current database.
        /// </summary>
        public void Remove (LessonDescription description)
            {
            // A null description is ignored, and no connection is opened.
            if (description != null)
                Remove (description.LessonID);
            }

        /// <summary>
        /// Removes the specified lesson from the database.
        /// </summary>
        public void Remove (string lessonID)
            {
            // Deleting an ID that matches no row affects nothing and does not throw.
            string sql = "DELETE FROM talmezoLessons WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add ("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;

                    cmd.ExecuteNonQuery();
                    }
                }
            }

        /// <summary>
        /// Gets the lesson properties (XML string) for the lesson identified by <paramref name="lessonID" />.
        /// </summary>
        public string GetPropertiesXML (string lessonID)
            {
            string sql = "SELECT lessonProperties FROM talmezoLessons WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    // ExecuteScalar returns null when no row matches, so a missing lesson yields
                    // null here. A DBNull column value makes the cast throw InvalidCastException.
                    return (string)cmd.ExecuteScalar();
                    }
                }
            }

        /// <summary>
        /// Gets the lesson properties for the lesson identified by <paramref name="lessonID" />.
        /// </summary>
        public PersistedPropertiesCollection GetProperties (string lessonID)
            {
            // Whatever GetPropertiesXML returns is passed on unchanged, including null for a
            // missing lesson.
            return PersistedPropertiesCollection.FromXml (GetPropertiesXML (lessonID));
            }

        /// <summary>
        /// Saves the lesson properties XML of the lesson identified by <paramref name="lessonID" />.
        /// </summary>
        public void SaveProperties (string lessonID, string propertiesXML)
            {
            string sql = "UPDATE talmezoLessons SET lessonProperties = ? WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    // The parameters are positional: the SET value comes first and lessonID last,
                    // matching the order of the "?" marks in the UPDATE. An UPDATE whose lessonID
                    // matches no row changes nothing and raises no error.
                    cmd.Parameters.Add("@lessonProperties", OleDbType.LongVarWChar).Value = propertiesXML;
                    cmd.Parameters.Add ("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    cmd.ExecuteNonQuery();
                    }
                }
            }

        /// <summary>
        /// Saves the specified lesson's properties.
        /// </summary>
        public void SaveProperties (Lesson lesson)
            {
            // The lesson and its Properties are dereferenced directly, so neither may be null.
            SaveProperties (lesson.LessonID, lesson.Properties.ToXmlString (true));
            }

        /// <summary>
        /// Saves the specified lesson's properties.
        /// </summary>
        public void SaveProperties (LessonDescription description)
            {
            SaveProperties (description.LessonID, description.Properties.ToXmlString (true));
            }

        /// <summary>
        /// Saves the specified lesson's properties.
        /// </summary>
        public void SaveProperties (string lessonID, PersistedPropertiesCollection properties)
            {
            // A null collection is stored as an empty string, not as a database null.
            if (properties == null)
                SaveProperties (lessonID, "");
            else
                SaveProperties (lessonID, properties.ToXmlString (true));
            }

        /// <summary>
        /// Gets the serialized version (xml string) for the specified lesson.
        /// </summary>
        public string GetDataXML (string lessonID)
            {
            string sql = "SELECT lessonData FROM talmezoLessons WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    // ExecuteScalar returns null when no row matches, so a missing lesson yields
                    // null. A DBNull lessonData makes the cast throw.
                    return (string)cmd.ExecuteScalar();
                    }
                }
            }

        /// <summary>
        /// Gets the lesson identified by the specified <paramref name="lessonID" />.
        /// </summary>
        public Lesson GetLesson (string lessonID)
            {
            string sql = "SELECT lessonTitle, lessonIdentifier, lessonProperties, lessonData FROM talmezoLessons WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                        {
                        if (!reader.HasRows)
                            throw new Exception (String.Format ("Lesson '{0}' was not found in the database.", lessonID));
                        // HasRows is checked first so that a missing ID gives a descriptive
                        // exception. If several rows match, only the first is used.
                        reader.Read();

                        // Rebuild lesson from lesson's xml
                        Lesson lesson = Lesson.FromXml (reader.GetString (3));
                        // The ID, title and identifier are taken from the table columns after
                        // parsing and override whatever the lessonData XML held.
                        lesson.LessonID = lessonID;
                        lesson.Title = reader.GetString (0);
                        lesson.Identifier = reader.GetString (1);
                        // GetString throws if this column is DBNull, which fails the whole load.
                        // An empty string instead keeps the properties that were built from the
                        // lesson XML.
                        string propsXML = reader.GetString (2);
                        if (!String.IsNullOrEmpty (propsXML))
                            {
                            // Replacing the properties is best-effort. If the column's XML cannot
                            // be parsed, the exception is swallowed and the properties from
                            // lessonData remain.
                            try { lesson.Properties = PersistedPropertiesCollection.FromXml (propsXML); } catch {}
                            }
                        // This must run after the properties are assigned. The "Classification"
                        // entry is rewritten from lesson.Classification every time, so a different
                        // stored value is replaced, and an empty Classification removes the entry.
                        if (String.IsNullOrEmpty (lesson.Classification))
                            lesson.Properties.Remove ("Classification");
                        else
                            lesson.Properties.SetString ("Classification", lesson.Classification, EncodingTypes.None);

                        return lesson;
                        }
                    }
                }
            }

        /// <summary>
        /// Saves the lesson to the current database.
        /// </summary>
        public void SaveData (Lesson lesson, bool includeProperties = true)
            {
            // By default, data and properties are written by one UPDATE. Passing false leaves the
            // stored properties untouched.
            if (includeProperties)
                SaveData (lesson.LessonID, lesson.ToXmlString (false, true), lesson.Properties.ToXmlString (true));
            else
                SaveData (lesson.LessonID, lesson.ToXmlString (false, true));
            }

        /// <summary>
        /// Saves the serialized version (xml string) of the specified lesson.
        /// </summary>
        public void SaveData (string lessonID, string lessonXML)
            {
            string sql = "UPDATE talmezoLessons SET lessonData = ? WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add("@lessonData", OleDbType.LongVarWChar).Value = lessonXML;
                    cmd.Parameters.Add ("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    cmd.ExecuteNonQuery();
                    }
                }
            }
        public void SaveData (string lessonID, string lessonXML, string propertiesXML)
            {
            string sql = "UPDATE talmezoLessons SET lessonData = ?, lessonProperties = ? WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    // This order must match the statement: lessonData, then lessonProperties, then
                    // lessonID. Both columns are updated by the same statement.
                    cmd.Parameters.Add("@lessonData", OleDbType.LongVarWChar).Value = lessonXML;
                    cmd.Parameters.Add("@lessonProperties", OleDbType.LongVarWChar).Value = propertiesXML;
                    cmd.Parameters.Add ("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    cmd.ExecuteNonQuery();
                    }
                }
            }

        /// <summary>
        /// Gets the description (Title, identifer, etc.) of the lesson specified by
        /// <paramref name="lessonID" />. Calling this method with includeProperties = false
        /// yields a description NOT containing properties as this
        /// greatly improves the performance of the query.
        /// </summary>
        /// <remarks>
        /// At minimum, if <paramref name="includeProperties" /> is true then the returned 
        /// description also has the properties field populated when in includes properties.
        /// </remarks>
        public LessonDescription GetDescription (string lessonID, bool includeProperties = true)
            {
            string sql;
            if (includeProperties)
                sql = "SELECT lessonTitle, lessonIdentifier,  lessonID, lessonType, lessonProperties FROM talmezoLessons WHERE (lessonID = ?)";
            else
                sql = "SELECT lessonTitle, lessonIdentifier,  lessonID, lessonType FROM talmezoLessons WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                        {
                        // Unlike Exists, a missing ID is an error here rather than a false or null
                        // result. Only the first matching row is used.
                        if (reader.HasRows)
                            {
                            reader.Read();
                            // Column 4 is in the select list only when includeProperties is true,
                            // so the query choice and this branch must stay in step. There is no
                            // fallback here: a DBNull properties value throws.
                            if (includeProperties)
                                return new LessonDescription (reader.GetString(0), reader.GetString(1), reader.GetString(2), (LessonTypes)reader.GetInt32 (3), reader.GetString (4));
                            else
                                return new LessonDescription (reader.GetString(0), reader.GetString(1), reader.GetString(2), (LessonTypes)reader.GetInt32 (3));
                            }
                        throw new Exception (String.Format ("Lesson '{0}' was not found in the database.", lessonID));
                        }
                    }
                }
            }

        /// <summary>
        /// Gets the position of the specified lesson within the lesson sort tree 
        /// of the current database.
        /// </summary>
        public void GetPosition (string lessonID, ref string parentID, ref int indentLevel, ref int sortPosition)
            {
            string sql = "SELECT parentID, indentLevel, sortPosition FROM talmezoLessons WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                        {
                        // The ref arguments are assigned only when a row is found. On the
                        // exception path they keep the caller's values.
                        if (reader.HasRows)
                            {
                            reader.Read();
                            parentID = reader.GetString (0);
                            indentLevel = reader.GetInt32 (1);
                            sortPosition = reader.GetInt32 (2);
                            return;
                            }
                        throw new Exception (String.Format ("Lesson '{0}' was not found in the database.", lessonID));
                        }
                    }
                }
            }

        /// <summary>
        /// Saves the information contained in the specified description to the current database.
        /// </summary>
        public void SaveDescription (LessonDescription description, bool includeProperties = false)
            {
            string sql;
            if (includeProperties)
                sql = "UPDATE talmezoLessons SET lessonTitle = ?, lessonIdentifier = ?, lessonType = ?, lessonProperties = ? WHERE (lessonID = ?)";
            else
                sql = "UPDATE talmezoLessons SET lessonTitle = ?, lessonIdentifier = ?, lessonType = ? WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add("@lessonTitle", OleDbType.VarWChar, 255).Value = description.Title;
                    cmd.Parameters.Add("@lessonIdentifier", OleDbType.VarWChar, 255).Value = description.Identifier;
                    // The parameter is declared Integer but receives the enum value; it binds to
                    // the third "?" (lessonType) in both statements.
                    cmd.Parameters.Add("@lessonType", OleDbType.Integer).Value = description.LessonType;
                    // The properties parameter is added only when the statement has a "?" for it.
                    // It must stay between lessonType and lessonID so the positional binding stays
                    // aligned. lessonID only selects the row and is never changed here.
                    if (includeProperties)
                        cmd.Parameters.Add("@lessonProperties", OleDbType.LongVarWChar).Value = description.Properties.ToXmlString (true);
                    cmd.Parameters.Add ("@lessonID", OleDbType.VarWChar, 50).Value = description.LessonID;

                    cmd.ExecuteNonQuery();
                    }
                }
            }

        /// <summary>
        /// Saves the specified position to the current database.
        /// </summary>
        public void SavePosition (string lessonID, string parentID, int indentLevel, int sortPosition)
            {
            string sql = "UPDATE talmezoLessons SET parentID = ?, indentLevel = ?, sortPosition = ? WHERE (lessonID = ?)";
            using (BeltetraDbConnection uac = Database.GetNewConnection())
                {
                OleDbConnection cnn = uac.Connection;
                using (OleDbCommand cmd = new OleDbCommand (sql, cnn))
                    {
                    cmd.Parameters.Add("@parentID", OleDbType.VarWChar, 50).Value = parentID;
                    cmd.Parameters.Add("@indentLevel", OleDbType.Integer).Value = indentLevel;
                    cmd.Parameters.Add("@sortPosition", OleDbType.Integer).Value = sortPosition;
                    cmd.Parameters.Add ("@lessonID", OleDbType.VarWChar, 50).Value = lessonID;

                    cmd.ExecuteNonQuery();
                    }
                }
            }
        #endregion
        }
    }
