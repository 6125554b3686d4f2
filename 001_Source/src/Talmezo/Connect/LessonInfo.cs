using System;
using System.Linq;
using System.Collections.Generic;

using Talmezo.DB;
using Talmezo.Components;

namespace Talmezo.Connect
{
  /// <summary> This class holds the informartion about a given lesson  </summary>
  class LessonInfo
  {
    #region Constants
    /// <summary>
    /// Media IDs are this prefix plus the lesson ID, so lesson "L12" has media ID "media-L12".
    /// GetLessonIDFromMediaID strips it back off.
    /// </summary>
    public const string MEDIA_ID_PREFIX = "media-";
    #endregion

    #region Properties

    /// <summary> The main ServerData object used by the server </summary>
    public ServerData Data { get; protected set; }

    /// <summary> The ID of the lesson in the database </summary>
    public string LessonID { get; protected set;}

    /// <summary> The URL to this lesson/summary from the Connect Server </summary>
    public string LessonUrl { get; protected set; }
    
    /// <summary> If the lesson exists in the course </summary>
    public bool Exists { get; protected set; }

    /// <summary> Format of the lesson </summary>
    public string LessonType { get; protected set; }

    /// <summary> ID of the lesson/Media in the HTTP Server </summary>
    public string MediaID { get; protected set; }

    /// <summary> Local filesystem path to lesson's media folder </summary>
    public string MediaPath { get; protected set; }

    /// <summary> The URL to this lesson's media from the Connect Server </summary>
    public string MediaUrl { get; protected set; }

    /// <summary> The storyboard to start the lesson with (and this lesson's currently open storyboard) </summary>
    public string SBID { get; set; }

    /// <summary> Holds information about the various connect and cdb tokens used by the talmezo controls </summary>
    public Detokenizer Detokenizer { get; protected set; }

    /// <summary> Gets all types of session locks (comma seperated list) for the lesson, or empty string if there are none. </summary>
    public string SessionLocks {
      get {
        // With no content database, or no session lock on this lesson, the result is the name of
        // LessonLockTypes.None, not an empty string.
        if (this.Data.ContentDB == null || !this.Data.ContentDB.Locks.HasSessionLock(this.LessonID)) {
          return LessonLockTypes.None.ToString();
        }
        var sl = this.Data.ContentDB.Locks.GetSessionLocks(this.LessonID);
        var locks = new List<string>();

        foreach (var l in sl) {
          locks.Add(l.LockType.ToString());
        }

        // Lock type names are joined with commas and no spaces, in the order GetSessionLocks
        // yields them.
        return string.Join(",", locks.ToArray());
      }
    }

    /// <summary> Gets whether or not the lesson has a write lock. </summary>
    public bool HasWriteLock {
      get {
        // Without a content database, no lock of any kind is reported.
        if (this.Data.ContentDB == null) {
          return false;
        }
        return this.Data.ContentDB.Locks.HasSessionLock(this.LessonID, LessonLockTypes.EditLesson);
      }
    }

    /// <summary> Gets whether or not the lesson has a read lock. </summary>
    public bool HasReadLock {
      get {
        if (this.Data.ContentDB == null) {
          return false;
        }
        return this.Data.ContentDB.Locks.HasSessionLock(this.LessonID, LessonLockTypes.ReadLesson);
      }
    }

    #endregion

    #region Public Methods

    /// <summary>
    ///  Creates a new instance of the LessonInfo Class
    /// </summary>
    /// <param name="lessonID">ID of the lesson in the database</param>
    /// <param name="data">The main ServerData object used by the server</param>
    public LessonInfo(string lessonID, ServerData data) {
      // data.Course must be set, because Exists reads its LessonDescriptions. ServerData leaves
      // Course null when built with a null or invalid database.
      this.Data = data;
      this.Detokenizer = new Detokenizer(lessonID, data.Course, data.ContentDB);
      this.LessonID = lessonID;
      this.Exists = data.Course.LessonDescriptions.Contains(lessonID);
      // The type name is lower-cased. A lesson missing from the course gets an empty type.
      this.LessonType = this.Exists ? data.Course.LessonDescriptions[lessonID].LessonType.ToString().ToLower() : "";
      this.MediaID = LessonInfo.MEDIA_ID_PREFIX + lessonID;
      // MediaPath comes from the detokenizer's %MEDIA_PATH% token, so the Detokenizer must be
      // built first. It is empty when the token is absent.
      this.MediaPath = this.Detokenizer.Tokens.GetString("%MEDIA_PATH%", "");
      this.SBID = "";
      this.LessonUrl = $"http://localhost:{data.Port}/{this.LessonID}";
      this.MediaUrl = $"http://localhost:{data.Port}/{this.MediaID}/";
    }

    /// <summary> Gets the lesson ID that a media ID belongs to </summary>
    /// <param name="mediaID">ID of the Media</param>
    /// <returns>Lesson ID, or empty string if media ID is invalid</returns>
    public static string GetLessonIDFromMediaID(string mediaID) {
      // An ID without the prefix yields an empty string. A null mediaID throws.
      if(mediaID.StartsWith(LessonInfo.MEDIA_ID_PREFIX)) {
        return mediaID.Remove(0, LessonInfo.MEDIA_ID_PREFIX.Length);
      } else {
        return "";
      }
    }

    /// <summary> Gets the media ID for a lesson </summary>
    /// <param name="lessonID">ID of the lesson</param>
    /// <returns>Media ID of the lesson</returns>
    public static string GetMediaIDFromLessonID(string lessonID) {
      // Same format the constructor uses for MediaID.
      return LessonInfo.MEDIA_ID_PREFIX + lessonID;
    }

    #endregion
  }
}
