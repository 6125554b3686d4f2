/*
 * Reads and writes one course's lesson rows in the talmezoLessons table and its project-properties
 * record in talmezoProjectProperties through OleDb, on connections taken from a ContentDatabase.
 * The course tree leaves the database as a CourseMap built from lessonID/parentID rows, and goes
 * back by rewriting each lesson's parent, indent level and sort position. SaveCourseDescription
 * drives the add, delete, update and map-save steps, each chosen by a flag, always in that fixed
 * order. Each bulk write first reads the stored descriptions to decide which lessons it touches.
 * It then runs one parameterized command per lesson inside a single transaction that is committed
 * only after every row succeeds.
 */
using System;
using System.Data;
using System.Data.OleDb;
using Talmezo.Persistence;

namespace Talmezo.DB
{
	public class DBCourse
	{
		public ContentDatabase Database { get; protected set; }

		/// <summary>
		/// Rejects a null database, so every other method can call Database without checking it
		/// first.
		/// </summary>
		protected internal DBCourse(ContentDatabase db)
		{
			if (db == null)
				throw new Exception("[db] cannot be null");

			this.Database = db;
		}

		/// <summary>
		/// Rows are sorted by indent level first and sort position second, so every level-0 row is
		/// appended before any level-1 row, and siblings arrive in their stored order; a lesson
		/// stored at a deeper level than its parent is therefore appended after that parent.
		/// </summary>
		public CourseMap GetCourseMap()
		{
			const string cmdString = "SELECT lessonID, parentID, indentLevel, sortPosition " +
			                         "FROM talmezoLessons ORDER BY indentLevel, sortPosition";

			using (var dbc = Database.GetNewConnection())
			using (var cmd = new OleDbCommand(cmdString, dbc.Connection))
			using (var reader = cmd.ExecuteReader())
			{
				var map = new CourseMap(Database.Title);

				while (reader.Read())
				{
					// Rows with an empty lessonID are skipped and never reach the map.
					if(reader.GetString(0) != "")
						map.AppendChild(reader.GetString(1), reader.GetString(0));
				}

				return map;
			}
		}

		/// <summary>
		/// Walks the map in linear order from FirstLessonID until NextLinearOf returns an empty
		/// string, issuing one UPDATE per lesson; if any update throws, the transaction is disposed
		/// without Commit and the earlier updates roll back.
		/// </summary>
		public void SaveCourseMap(CourseMap map)
		{
			if(map == null)
				throw new Exception("[map] cannot be null.");

			const string cmdString = "UPDATE talmezoLessons SET parentID = ?, indentLevel = ?, sortPosition = ? " +
			                         "WHERE (lessonID = ?)";

			using (var dbc = Database.GetNewConnection())
			using (var tx = dbc.Connection.BeginTransaction())
			using (var cmd = new OleDbCommand(cmdString, dbc.Connection, tx))
			{

				for (var lid = map.FirstLessonID(); lid != ""; lid = map.NextLinearOf(lid))
				{
					// Parameters are cleared and re-added on each pass; OleDb binds ? placeholders
					// by position, not by name, so the Add order must stay parentID, indentLevel,
					// sortPosition, lessonID to match the SQL.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@parentID", OleDbType.VarWChar, 50).Value = map.ParentOf(lid);
					cmd.Parameters.Add("@indentLevel", OleDbType.Integer).Value = map.IndentLevelOf(lid);
					cmd.Parameters.Add("@sortPosition", OleDbType.Integer).Value = map.SortPositionOf(lid);
					cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = lid;

					cmd.ExecuteNonQuery();
				}

				tx.Commit();
			}
		}

		/// <summary>
		/// Copies the descriptions supplied by Database.Lessons into a new collection, so the
		/// caller can change it without touching the source enumeration.
		/// </summary>
		public LessonDescriptionCollection GetDescriptions(bool includeProperties = true)
		{
			var c = new LessonDescriptionCollection();
			foreach (var d in Database.Lessons.GetDescriptions(includeProperties))
				c.Add(d);

			return c;
		}

		/// <summary>
		/// Same copy as the overload above, but the lessons are selected through the given map.
		/// </summary>
		public LessonDescriptionCollection GetDescriptions(CourseMap map, bool includeProperties = true)
		{
			var c = new LessonDescriptionCollection();
			foreach (var d in Database.Lessons.GetDescriptions(map, includeProperties))
				c.Add(d);

			return c;
		}

		/// <summary>
		/// Unlike AddNewDescriptions, when includeProperties is true this writes an empty string
		/// into lessonProperties rather than the lesson's serialized properties.
		/// </summary>
		public void AddNewDescriptionsXXX(LessonDescriptionCollection descriptions, bool includeProperties = false)
		{
			if(descriptions == null || descriptions.Length == 0)
				return;

			string cmdString;
			if(includeProperties)
				cmdString = "INSERT INTO talmezoLessons (lessonID, lessonTitle, lessonIdentifier, " +
				                           "parentID, indentLevel, sortPosition, lessonType, lessonProperties, lessonData, guideData) " +
				                           "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
			else
				cmdString = "INSERT INTO talmezoLessons (lessonID, lessonTitle, lessonIdentifier, " +
				                        "parentID, indentLevel, sortPosition, lessonType, lessonData, guideData) " +
				                        "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)";

			// Get the existing lesson descriptions.
			// Then populate a list of new lesson descriptions.
			// A new lesson is a lesson that doesn't already exist in this course.
			var existingLDs = GetDescriptions(false);
			// A lesson counts as new only if its LessonID is not already stored; existing rows are
			// never changed here.
			var newLDs = new LessonDescriptionCollection();
			foreach(LessonDescription ld in descriptions)
			{
				if(!existingLDs.Contains(ld.LessonID))
					newLDs.Add(ld);
			}

			if(newLDs.Length == 0)
				return;

			// Add the new lesson decriptions in a transaction.
			using (var dbc = Database.GetNewConnection())
			using (var tx = dbc.Connection.BeginTransaction())
			using (var cmd = new OleDbCommand(cmdString, dbc.Connection, tx))
			{
				foreach (LessonDescription ld in newLDs)
				{
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = ld.LessonID;
					cmd.Parameters.Add("@lessonTitle", OleDbType.VarWChar, 255).Value = ld.Title;
					cmd.Parameters.Add("@lessonIdentifier", OleDbType.VarWChar, 255).Value = ld.Identifier;
					// New rows start with no parent, indent level 0 and sort position -1; at level
					// 0 GetCourseMap sorts -1 ahead of any position 0 or higher until
					// SaveCourseMap rewrites these values.
					cmd.Parameters.Add("@parentID", OleDbType.VarWChar, 50).Value = String.Empty;
					cmd.Parameters.Add("@indentLevel", OleDbType.Integer).Value = 0;
					cmd.Parameters.Add("@sortPosition", OleDbType.Integer).Value = -1;
					cmd.Parameters.Add("@lessonType", OleDbType.Integer).Value = (int)ld.LessonType;

					if(includeProperties)
						cmd.Parameters.Add("@lessonProperties", OleDbType.LongVarWChar).Value = String.Empty;

					cmd.Parameters.Add("@lessonData", OleDbType.LongVarWChar).Value = String.Empty;
					cmd.Parameters.Add("@guideData", OleDbType.LongVarWChar).Value = String.Empty;

					cmd.ExecuteNonQuery();
				}

				tx.Commit();
			}
		}

		/// <summary>
		/// Always uses the ten-column insert; includeProperties only chooses between the lesson's
		/// Properties serialized with ToXmlString(true) and an empty string.
		/// </summary>
		public void AddNewDescriptions(LessonDescriptionCollection descriptions, bool includeProperties = false)
		{
			if (descriptions == null || descriptions.Length == 0)
				return;

			const string cmdString =
				"INSERT INTO talmezoLessons (lessonID, lessonTitle, lessonIdentifier, " +
				"parentID, indentLevel, sortPosition, lessonType, lessonProperties, lessonData, guideData) " +
				"VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

			// Get the existing lesson descriptions.
			// Then populate a list of new lesson descriptions.
			// A new lesson is a lesson that doesn't already exist in this course.
			var existingLDs = GetDescriptions(false);
			var newLDs = new LessonDescriptionCollection();
			foreach (LessonDescription ld in descriptions)
			{
				if (!existingLDs.Contains(ld.LessonID))
					newLDs.Add(ld);
			}

			if (newLDs.Length == 0)
				return;

			// Add the new lesson decriptions in a transaction.
			using (var dbc = Database.GetNewConnection())
			using (var tx = dbc.Connection.BeginTransaction())
			using (var cmd = new OleDbCommand(cmdString, dbc.Connection, tx))
			{
				foreach (LessonDescription ld in newLDs)
				{
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = ld.LessonID;
					cmd.Parameters.Add("@lessonTitle", OleDbType.VarWChar, 255).Value = ld.Title;
					cmd.Parameters.Add("@lessonIdentifier", OleDbType.VarWChar, 255).Value = ld.Identifier;
					cmd.Parameters.Add("@parentID", OleDbType.VarWChar, 50).Value = String.Empty;
					cmd.Parameters.Add("@indentLevel", OleDbType.Integer).Value = 0;
					cmd.Parameters.Add("@sortPosition", OleDbType.Integer).Value = -1;
					cmd.Parameters.Add("@lessonType", OleDbType.Integer).Value = (int)ld.LessonType;

					cmd.Parameters.Add("@lessonProperties", OleDbType.LongVarWChar).Value =
						includeProperties ? ld.Properties.ToXmlString(true) : String.Empty;

					cmd.Parameters.Add("@lessonData", OleDbType.LongVarWChar).Value = String.Empty;
					cmd.Parameters.Add("@guideData", OleDbType.LongVarWChar).Value = String.Empty;

					cmd.ExecuteNonQuery();
				}

				tx.Commit();
			}
		}

		/// <summary>
		/// Changes title, identifier, type and optionally properties only for lessons already
		/// stored; parentID, indentLevel and sortPosition are left alone, so map positions survive.
		/// </summary>
		public void UpdateExistingDescriptions(LessonDescriptionCollection descriptions, bool includeProperties = false)
		{
			if(descriptions == null || descriptions.Length == 0)
				return;

			string cmdString;
			if(includeProperties)
				cmdString = "UPDATE talmezoLessons SET lessonTitle = ?, lessonIdentifier = ?, lessonType = ?, " +
				            "lessonProperties = ? WHERE (lessonID = ?)";
			else
				cmdString = "UPDATE talmezoLessons SET lessonTitle = ?, lessonIdentifier = ?, " +
				            "lessonType = ? WHERE (lessonID = ?)";

			// Get the existing lesson descriptions.
			// Then populate a list of lesson descriptions to update.
			// A lesson is updated if it already exists in this course.
			var existingLDs = GetDescriptions(true);
			// Input lessons with no stored row are dropped, so this method never inserts.
			var updateLDs = new LessonDescriptionCollection();
			foreach(LessonDescription ld in descriptions)
			{
				if(existingLDs.Contains(ld.LessonID))
					updateLDs.Add(ld);
			}

			if(updateLDs.Length == 0)
				return;

			// Update the lesson descriptions in a transaction.
			using (var dbc = Database.GetNewConnection())
			using (var tx = dbc.Connection.BeginTransaction())
			using (var cmd = new OleDbCommand(cmdString, dbc.Connection, tx))
			{
				foreach (LessonDescription ld in updateLDs)
				{
					// Placeholder order here is title, identifier, type, then properties if
					// included, and lessonID last to match the WHERE clause.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@lessonTitle", OleDbType.VarWChar, 255).Value = ld.Title;
					cmd.Parameters.Add("@lessonIdentifier", OleDbType.VarWChar, 255).Value = ld.Identifier;
					cmd.Parameters.Add("@lessonType", OleDbType.Integer).Value = (int)ld.LessonType;

					if(includeProperties)
						cmd.Parameters.Add("@lessonProperties", OleDbType.LongVarWChar).Value = ld.Properties.ToXmlString(true);

					cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = ld.LessonID;

					cmd.ExecuteNonQuery();
				}

				tx.Commit();
			}
		}

		/// <summary>
		/// A null map returns without deleting anything, whereas SaveCourseMap throws on null.
		/// </summary>
		public void DeleteUnmappedItems(CourseMap map)
		{
			if(map == null)
				return;

			const string cmdString = "DELETE FROM talmezoLessons WHERE (lessonID = ?)";

			// Get the existing lesson descriptions.
			// Then populate a list of lesson descriptions that should be deleted.
			// A lesson is to be deleted if it doesn't already exist in the course map.
			var existingLDs = GetDescriptions(true);
			var deleteLDs = new LessonDescriptionCollection();
			// Every stored lesson that map.Contains rejects is deleted, including ones just
			// inserted by AddNewDescriptions.
			foreach(LessonDescription ld in existingLDs)
			{
				if(map.Contains(ld) == false)
					deleteLDs.Add(ld);
			}

			if(deleteLDs.Length == 0)
				return;

			// Delete the lesson decriptions in a transaction.
			using (var dbc = Database.GetNewConnection())
			using (var tx = dbc.Connection.BeginTransaction())
			using (var cmd = new OleDbCommand(cmdString, dbc.Connection, tx))
			{
				foreach (LessonDescription ld in deleteLDs)
				{
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@lessonID", OleDbType.VarWChar, 50).Value = ld.LessonID;

					cmd.ExecuteNonQuery();
				}

				tx.Commit();
			}
		}

		/// <summary>
		/// Always loads lesson properties; the map, the descriptions and the project properties are
		/// each read on their own connection.
		/// </summary>
		public CourseDescription GetCourseDescription(bool includeProjectProperties)
		{
			var courseDescr = new CourseDescription(Database.Title, "COURSE");

			courseDescr.Map = GetCourseMap();
			courseDescr.LessonDescriptions = GetDescriptions(true);

			if(includeProjectProperties)
				courseDescr.ProjectProperties = GetProjectProperties();

			return courseDescr;
		}

		/// <summary>
		/// Same as the overload above, but the caller decides whether lesson properties are loaded.
		/// </summary>
		public CourseDescription GetCourseDescription(bool includeProjectProperties, bool includeLessonProperties)
		{
			var courseDescr = new CourseDescription(Database.Title, "COURSE");

			courseDescr.Map = GetCourseMap();
			courseDescr.LessonDescriptions = GetDescriptions(includeLessonProperties);

			if(includeProjectProperties)
				courseDescr.ProjectProperties = GetProjectProperties();

			return courseDescr;
		}

		/// <summary>
		/// Order matters: adding runs before SaveCourseMap, so an inserted lesson already has a row
		/// when its UPDATE runs; an UPDATE for a missing lessonID matches no rows. For example, Add
		/// plus SaveCourseMap inserts a lesson at position -1 and then moves it to its map
		/// position.
		/// </summary>
		public void SaveCourseDescription(CourseDescription course, SaveCourseDescriptionFlags flags = SaveCourseDescriptionFlags.Default)
		{
			// A single flag controls whether lesson properties are written by both the add and the
			// update steps.
			var includeProperties = ((flags & SaveCourseDescriptionFlags.SaveLessonProperties) != 0); 

			// Add new lessons?
			if((flags & SaveCourseDescriptionFlags.AddNewDescriptions) != 0)
				AddNewDescriptions(course.LessonDescriptions, includeProperties);

			// Delete unmapped lessons?
			if((flags & SaveCourseDescriptionFlags.DeleteUnmappedItems) != 0)
				DeleteUnmappedItems(course.Map);

			// Update existing lessons?
			if((flags & SaveCourseDescriptionFlags.UpdateExistingDescriptions) != 0)
				UpdateExistingDescriptions(course.LessonDescriptions, includeProperties);

			// Save the map?
			if((flags & SaveCourseDescriptionFlags.SaveCourseMap) != 0)
				SaveCourseMap(course.Map);
		}

		/// <summary>
		/// Returns false when the table has no rows; with checkRecordCountOnly any row is enough,
		/// otherwise the stored XML must contain more than whitespace.
		/// </summary>
		public bool HasProjectProperties(bool checkRecordCountOnly = false)
		{
			const String cmdString = "SELECT Count(*) AS ProjectPropsCount " +
				"FROM talmezoProjectProperties";

			using (var dbc = Database.GetNewConnection())
			using (var cmd = new OleDbCommand(cmdString, dbc.Connection))
			{
				// ExecuteScalar's result is cast straight to int, so the Count(*) value must
				// arrive as a 32-bit integer for this comparison.
				if ((int)cmd.ExecuteScalar() == 0)
					return false;

				if (checkRecordCountOnly)
					return true;

				// Now make sure the XML is not an empty string.
				return GetProjectPropertiesXML().Trim().Length > 0;
			}
		}

		/// <summary>
		/// Reads only the first row returned; with no ORDER BY, which row that is is not fixed when
		/// several exist. An empty table yields an empty string.
		/// </summary>
		public String GetProjectPropertiesXML()
		{
			const String cmdString = "SELECT propertyData FROM talmezoProjectProperties";

			using (var dbc = Database.GetNewConnection())
			using (var cmd = new OleDbCommand(cmdString, dbc.Connection))
			using (var reader = cmd.ExecuteReader())
			{
				if (reader.HasRows)
				{
					reader.Read();
					return reader.GetString(0);
				}

				return String.Empty;
			}
		}

		public PersistedPropertiesCollection GetProjectProperties()
		{
			// The empty string returned for an empty table is passed straight to FromXml.
			return PersistedPropertiesCollection.FromXml(GetProjectPropertiesXML());
		}

		/// <summary>
		/// Chooses UPDATE whenever any row exists, even one holding empty XML, so a second row is
		/// not inserted; the UPDATE has no WHERE and overwrites propertyData in every row.
		/// </summary>
		public void SaveProjectPropertiesXML(String propertiesXML)
		{
			String cmdString;
			
			// The existence check and the write use separate connections and no transaction.
			if(HasProjectProperties(true))
				cmdString = "UPDATE talmezoProjectProperties SET propertyData = ?";
			else
				cmdString = "INSERT INTO talmezoProjectProperties (propertyData) VALUES (?)";

			using (var dbc = Database.GetNewConnection())
			using (var cmd = new OleDbCommand(cmdString, dbc.Connection))
			{
				cmd.Parameters.Add("@propertyData", OleDbType.LongVarWChar).Value = propertiesXML;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// A null collection is ignored, leaving the stored properties as they were.
		/// </summary>
		public void SaveProjectProperties(PersistedPropertiesCollection projectProperties)
		{
			if(projectProperties != null)
				SaveProjectPropertiesXML(projectProperties.ToXmlString(false));
		}
	}
}
