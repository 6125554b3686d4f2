/*
 * Carries data for events passed between Connect server parts: a storyboard selection, a
 * storyboard XML update for a lesson, a lesson XML request and a canvas image request. Each type
 * sets its identifying values once in the constructor and exposes them read-only. The two request
 * types also have a settable result field that a handler fills in and the raiser reads back after
 * invoking its handlers.
 */
using System;
using System.Windows.Forms;

namespace Talmezo.Connect
{
  #region Support Classes

  #region SelectStoryboard
  /// <summary> Event args for storyboard selection </summary>
  internal class SelectStoryboardEventArgs : System.EventArgs
  {
    #region Properties
    public string SBID { get; protected set; }
    #endregion

    #region Public Methods
    public SelectStoryboardEventArgs(string sbid) {
      this.SBID = sbid;
    }
    #endregion

  }
  #endregion

  #region UpdateStoryboardXml
  /// <summary> Event args for storyboard XML update</summary>
  internal class UpdateStoryboardXmlEventArgs : System.EventArgs
  {
    #region Properties
    public string LessonID { get; protected set; }
    public string StoryboardXml { get; protected set; }
    #endregion

    #region Public Methods
    public UpdateStoryboardXmlEventArgs(string lessonID, string sbXml) {
      this.LessonID = lessonID;
      this.StoryboardXml = sbXml;
    }
    #endregion
  }
  #endregion

  #region LessonXmlRequest
  /// <summary> Event args for lesson xml requests</summary>
  internal class LessonXmlRequestEventArgs : System.EventArgs
  {
    #region Properties
    public string LessonID { get; protected set; }
    /// <summary>
    /// Settable so a handler can supply the XML; ServerData.GetLessonXml raises the event with this
    /// empty and loads the lesson from the content database when it stays empty or fails to parse.
    /// </summary>
    public string LessonXml { get; set; }
    #endregion

    #region Public Methods
    public LessonXmlRequestEventArgs(string lessonid, string lessonXml) {
      this.LessonID = lessonid;
      this.LessonXml = lessonXml;
    }
    #endregion

  }
  #endregion

  #region CanvasImageRequest
  /// <summary> Event args for canvas image requests </summary>
  internal class CanvasImageRequestEventArgs : System.EventArgs
  {
    #region Properties
    public string LessonID { get; protected set; }
    public string SBID { get; protected set; }
    public int Scale { get; protected set; }
    public string ImagePath { get; set; }
    #endregion

    #region Public Methods
    public CanvasImageRequestEventArgs(string lessonid, string sbid, int scale) {
      this.LessonID = lessonid;
      this.SBID = sbid;
      this.Scale = scale;
      this.ImagePath = "";
    }
    #endregion

  }
  #endregion
  #endregion // Support Classes

}
