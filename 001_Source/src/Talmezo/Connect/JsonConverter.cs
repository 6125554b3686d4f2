/*
 * Turns raw text and streams into Newtonsoft `JObject` values, and builds `JObject` views of
 * notifications, talk posts, comments and configurations, users, lessons, apps, instances and
 * server state. Parsing comes in two families: `TryParse` returns null on unreadable input, while
 * `ToJson` falls back to an empty object or, for the stream overload with `throwExceptions`,
 * throws a `ResponderException` with status 400. Record converters start by parsing the record's
 * stored JSON text with `ToJson(string)`, then lay fixed fields over it through `AddJToken`.
 * Collection converters wrap per-item results in an object holding one array property, and the
 * `ServerData` converter nests the instance and lesson converters.
 */
using Talmezo.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

namespace Talmezo.Connect
{
    internal class JsonConverter
    {

		/// <summary>
		/// Whitespace-only text or the literal "{}" gives an empty object. Any parse failure gives
		/// null, which lets callers tell invalid input from empty input; text whose root is not an
		/// object, such as "[1]", also fails.
		/// </summary>
		public static JObject TryParse(string source)
		{
			if (string.IsNullOrWhiteSpace(source) || source == "{}")
			{
				return new JObject();
			}

			try
			{
				return JObject.Parse(source);
			}
			catch
			{
				return null;
			}
		}


		/// <summary>
		/// The using block disposes the stream passed in, so the caller cannot use it afterwards.
		/// Unlike the string overload, empty text gives null rather than an empty object, and
		/// whitespace-only text is not caught early, so it goes on to `JObject.Parse`.
		/// </summary>
		public static JObject TryParse(Stream source, Encoding encoding)
		{
			using (var inputStream = source)
			using (var sourceStream = new StreamReader(inputStream, encoding))
			{
				try
				{
					var jsonString = sourceStream.ReadToEnd();
					if (string.IsNullOrEmpty(jsonString))
					{
						return null;
					}
					else if (jsonString == "{}")
					{
						return new JObject();
					}
					else
					{
						return JObject.Parse(jsonString);
					}
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Both values go through `AddJToken`. If `keyName` equals `notificationName`, the second
		/// call replaces the first value and the object ends with a single property.
		/// </summary>
		public static JObject LessonNotificationJson(string notificationName, string notificationValue, string keyName, string keyValue)
		{
			var result = new JObject();

			AddJToken(result, notificationName, notificationValue);
			AddJToken(result, keyName, keyValue);

			return result;
		}

		public static JArray ToJsonArray(ReadOnlyCollection<string> items)
		{
			var result = new JArray();

			foreach (var item in items)
			{
				result.Add(item);
			}

			return result;
		}

		/// <summary>
		///		Converts a stream with text data to a JSON object.
		/// </summary>
		public static JObject ToJson(Stream source, Encoding encoding, bool throwExceptions)
		{
			// The caller's stream is disposed here, as in the stream `TryParse`.
			using (var inputStream = source)
			using (var sourceStream = new StreamReader(inputStream, encoding))
			{
				try
				{
					var jsonString = sourceStream.ReadToEnd();
					// An empty body is an error only when `throwExceptions` is set; otherwise it
					// gives an empty object.
					if (string.IsNullOrEmpty(jsonString))
					{
						if (throwExceptions)
						{
							throw new ResponderException("POST data cannot be empty.", 400);
						}
						else
						{
							return new JObject();
						}
					}
					else if (jsonString == "{}")
					{
						return new JObject();
					}

					// This inner try keeps parse errors apart from read errors, so each gets its
					// own 400 message.
					try
					{
						return JObject.Parse(jsonString);
					}
					catch
					{
						if (throwExceptions)
						{
							throw new ResponderException("POST data is not a valid JSON string.", 400);
						}
						else
						{
							return new JObject();
						}
					}
				}
				catch (ResponderException)
				{
					// Rethrows the `ResponderException`s raised above unchanged. Without this
					// catch, the general catch below would swallow them and replace them with the
					// "could not be read" message.
					throw;
				}
				catch
				{
					// Reached for failures while reading or decoding the stream. When
					// `throwExceptions` is false, every failure path ends in an empty object.
					if (throwExceptions)
					{
						throw new ResponderException("POST data could not be read.", 400);
					}
					else
					{
						return new JObject();
					}
				}
			}
		}

		/// <summary>
		///		Converts a string to a JSON object.
		/// </summary>
		public static JObject ToJson(string source)
		{
			// Uses the same early check as `TryParse(string)`, but a failure gives an empty object
			// instead of null. The record converters depend on this, because they always need an
			// object they can add fields to.
			if (string.IsNullOrWhiteSpace(source) || source == "{}")
			{
				return new JObject();
			}

			try
			{
				return JObject.Parse(source);
			}
			catch
			{
				return new JObject();
			}
		}



		/// <summary>
		/// "type" is written first from `Description`. If `Key` is "type", its value replaces the
		/// description. `Key2` and `Key3` are written only when they are non-empty.
		/// </summary>
		public static JObject ToJson(Notification notification)
		{
			if (notification == null)
			{
				return new JObject();
			}

			var result = new JObject();

			AddJToken(result, "type", notification.Description);
			AddJToken(result, notification.Key, notification.Value);

			if (!string.IsNullOrEmpty(notification.Key2))
			{
				AddJToken(result, notification.Key2, notification.Value2);
			}

			if (!string.IsNullOrEmpty(notification.Key3))
			{
				AddJToken(result, notification.Key3, notification.Value3);
			}

			return result;
		}

		public static JObject ToJson(DBTalkPost post)
		{
			if (post == null)
			{
				return new JObject();
			}

			// Invalid or empty stored `PostData` becomes an empty object, so only the fixed fields
			// remain.
			var result = ToJson(post.PostData);

			// The fixed fields are added after the stored data, so they win over same-named keys
			// in it. For example, a `PostData` of {"status":"x"} ends up with `post.Status` under
			// "status".
			AddJToken(result, "postid", post.PostID);
			AddJToken(result, "applicationid", post.ApplicationID);
			AddJToken(result, "lessonid", post.LessonID);
			AddJToken(result, "sbid", post.SBID);
			AddJToken(result, "status", post.Status);
			AddJToken(result, "lastmodified", post.LastModified);
			AddJToken(result, "revision", post.Revision);

			return result;
		}

		/// <summary>
		/// A null collection gives {} with no "posts" key, while an empty collection gives
		/// {"posts":[]}.
		/// </summary>
		public static JObject ToJson(ReadOnlyCollection<DBTalkPost> posts)
		{
			if (posts == null)
			{
				return new JObject();
			}

			var jsonPosts = new JArray();

			foreach (var i in posts)
			{
				// A null element becomes {} through the single-post overload.
				jsonPosts.Add(ToJson(i));
			}

			return new JObject { { "posts", jsonPosts } };
		}

		public static JObject ToJson(DBTalkComment comment)
		{
			if (comment == null)
			{
				return new JObject();
			}

			// Uses the same overlay order as posts: the stored `CommentData` first, then the fixed
			// fields replace any matching keys.
			var result = ToJson(comment.CommentData);

			AddJToken(result, "commentid", comment.CommentID);
			AddJToken(result, "postid", comment.PostID);
			AddJToken(result, "lastmodified", comment.LastModified);
			AddJToken(result, "revision", comment.Revision);
			return result;
		}

		/// <summary>
		/// A null collection gives {}, and an empty collection gives {"comments":[]}.
		/// </summary>
		public static JObject ToJson(ReadOnlyCollection<DBTalkComment> comments)
		{
			if (comments == null)
			{
				return new JObject();
			}

			var jsonComments = new JArray();
			foreach (var i in comments)
			{
				jsonComments.Add(ToJson(i));
			}

			return new JObject { { "comments", jsonComments } };
		}

		public static JObject ToJson(DBTalkConfiguration config)
		{
			if (config == null)
			{
				return new JObject();
			}

			// The stored configuration JSON is the base object; "configurationid", "lastmodified"
			// and "revision" replace any keys with those names.
			var result = ToJson(config.ConfigurationData);

			AddJToken(result, "configurationid", config.ConfigurationID);
			AddJToken(result, "lastmodified", config.LastModified);
			AddJToken(result, "revision", config.Revision);

			return result;
		}

		/// <summary>
		/// Each user becomes an object with only "username" and "rights". Plain `Add` is enough
		/// here because every object is new.
		/// </summary>
		public static JObject ToJson(List<UserInfo> users)
		{
			if (users == null)
			{
				return new JObject();
			}

			var jUsers = new JArray();
			foreach (var i in users)
			{
				var j = new JObject();
				j.Add("username", i.Username);
				j.Add("rights", i.Rights);
				jUsers.Add(j);
			}

			return new JObject { { "users", jUsers } };
		}

		public static JObject ToJson(LessonInfo lessonInfo, AppInstance instance)
		{
			// Passing "" leaves the sbid to be chosen from the instance or the lesson.
			return ToJson(lessonInfo, instance, "");
		}

		public static JObject ToJson(LessonInfo lessonInfo, AppInstance instance, string sbid)
		{
			if (lessonInfo == null)
			{
				return new JObject();
			}

			var lesson = new JObject();
			AddJToken(lesson, "lessonid", lessonInfo.LessonID);
			AddJToken(lesson, "lessonurl", lessonInfo.LessonUrl);
			AddJToken(lesson, "exists", lessonInfo.Exists);
			AddJToken(lesson, "lessontype", lessonInfo.LessonType);
			AddJToken(lesson, "mediaid", lessonInfo.MediaID);
			AddJToken(lesson, "mediapath", lessonInfo.MediaPath);
			AddJToken(lesson, "mediaurl", lessonInfo.MediaUrl);

			// The sbid is chosen in this order: the explicit argument, then `instance.SBID`, then
			// `lessonInfo.SBID`. For example, with sbid "" and a null instance, the lesson's own
			// `SBID` is written.
			if (string.IsNullOrEmpty(sbid))
			{
				if (instance == null)
				{
					AddJToken(lesson, "sbid", lessonInfo.SBID);
				}
				else
				{
					AddJToken(lesson, "sbid", instance.SBID);
				}
			}
			else
			{
				AddJToken(lesson, "sbid", sbid);
			}

			var lessonTokens = new JObject();
			// Copies every detokenizer token name into a nested "tokens" object, reading each
			// value as a string with "" as the default.
			foreach (var j in lessonInfo.Detokenizer.Tokens.PropertyNames)
			{
				lessonTokens.Add(j, lessonInfo.Detokenizer.Tokens.GetString(j, ""));
			}
			AddJToken(lesson, "tokens", lessonTokens);

			AddJToken(lesson, "haswritelock", lessonInfo.HasWriteLock);
			AddJToken(lesson, "hasreadlock", lessonInfo.HasReadLock);
			AddJToken(lesson, "sessionlocks", lessonInfo.SessionLocks);

			return lesson;
		}

		/// <summary>
		/// A null app gives an empty object.
		/// </summary>
		public static JObject ToJson(ConnectApp app)
		{
			if (app == null)
			{
				return new JObject();
			}

			var result = new JObject();

			AddJToken(result, "index", app.Index);
			AddJToken(result, "applicationtype", app.ApplicationType.ToString());
			// "keepapplicationopen" is written as the lowercase string "true" or "false", not as a
			// JSON boolean. The instance converter does the same.
			AddJToken(result, "keepapplicationopen", app.KeepApplicationOpen.ToString().ToLower());
			AddJToken(result, "showin", app.ShowIn.ToString());
			AddJToken(result, "caption", app.Caption);
			AddJToken(result, "applicationfilename", app.ApplicationFilename);
			AddJToken(result, "applicationid", app.ApplicationID);
			return result;
		}

		public static JObject ToJson(AppInstance instance)
		{
			if (instance == null)
			{
				return new JObject();
			}

			var result = new JObject();

			AddJToken(result, "instanceid", instance.InstanceID);
			AddJToken(result, "applicationid", instance.ApplicationID);
			AddJToken(result, "applicationtype", instance.Prototype.ApplicationType.ToString());
			AddJToken(result, "keepapplicationopen", instance.Prototype.KeepApplicationOpen.ToString().ToLower());
			AddJToken(result, "caption", instance.Prototype.Caption);
			AddJToken(result, "instancepath", instance.ApplicationPath);
			AddJToken(result, "instanceurl", instance.InstancePathUrl);
			AddJToken(result, "applicationpath", instance.ApplicationPath);
			AddJToken(result, "applicationurl", instance.ApplicationPathUrl);
			AddJToken(result, "applicationfile", instance.ApplicationFile);
			AddJToken(result, "shellid", instance.ShellID);
			AddJToken(result, "shellpath", instance.ShellPath);
			AddJToken(result, "shellurl", instance.ShellUrl);

			// Looks up the lesson by the instance's `LessonID` and passes the instance's `SBID`
			// explicitly. If that `SBID` is empty, the precedence in the lesson converter applies.
			var lesson = ToJson(instance.Data.GetLessonInfo(instance.LessonID), instance, instance.SBID);
			result.Add("selectedlesson", lesson);

			return result;
		}

		/// <summary>
		/// "environment" is always present. "connectordb", "contentdb", "application" and
		/// "activelesson" appear only when their source is non-null, so consumers have to check
		/// whether each key exists.
		/// </summary>
		public static JObject ToJson(ServerData data, AppInstance instance)
		{
			if (data == null)
			{
				return new JObject();
			}

			var result = new JObject();

			{
				var environment = new JObject();
				environment.Add("username", SystemInformation.CurrentUser);
				environment.Add("machinename", SystemInformation.MachineName);
				environment.Add("ipaddress", SystemInformation.IPAddress);
				environment.Add("osname", SystemInformation.OSName);
				environment.Add("osversion", SystemInformation.OSVersion);
				result.Add("environment", environment);
			}

			{
				if (data.ConnectorDB != null)
				{
					var connectorDB = new JObject();
					connectorDB.Add("datasource", data.ConnectorDB.ConnectorDataSource);
					connectorDB.Add("connectorcatalog", data.ConnectorDB.ConnectorCatalog);
					connectorDB.Add("valid", data.ConnectorDB.DatabaseValid);
					result.Add("connectordb", connectorDB);
				}
			}

			{
				if (data.ContentDB != null)
				{
					var contentDB = new JObject();
					contentDB.Add("databasetype", data.ContentDB.DatabaseType.ToString());
					contentDB.Add("title", data.ContentDB.Title);
					contentDB.Add("currentuser", data.ContentDB.CurrentUser);
					contentDB.Add("currentmachine", data.ContentDB.CurrentMachine);
					contentDB.Add("accessrights", data.ContentDB.AccessRights.ToString());
					// The two rights flags come from `HasAccessRights` checks against
					// `Administrator` and `ReadWrite`, alongside the raw "accessrights" string.
					contentDB.Add("hasadministratorrights", data.ContentDB.HasAccessRights(DatabaseAccessRights.Administrator));
					contentDB.Add("hascontenteditrights", data.ContentDB.HasAccessRights(DatabaseAccessRights.ReadWrite));
					contentDB.Add("sessionid", data.ContentDB.SessionID);
					contentDB.Add("valid", data.ContentDB.DatabaseValid);
					contentDB.Add("supportstalk", data.ContentDB.SupportsTalk);
					result.Add("contentdb", contentDB);
				}
			}

			{
				if (instance != null)
				{
					var application = ToJson(instance);
					result.Add("application", application);
				}
			}

			{
				if (data.ActiveLesson != null)
				{
					// Passes the active lesson's own `SBID` explicitly. If it is empty, the
					// instance's `SBID` is used when an instance exists.
					var lesson = ToJson(data.ActiveLesson, instance, data.ActiveLesson.SBID);
					result.Add("activelesson", lesson);
				}
			}

			return result;
		}

		/// <summary>
		/// `JObject.Add` throws on a duplicate key, so an existing key is overwritten through the
		/// indexer instead. This is what lets the fixed fields replace keys that come from stored
		/// JSON.
		/// </summary>
		private static void AddJToken(JObject source, string key, JToken value)
		{
			if (((IDictionary<string, JToken>)source).ContainsKey(key))
			{
				source[key] = value;
			}
			else
			{
				source.Add(key, value);
			}
		}

	}
}
