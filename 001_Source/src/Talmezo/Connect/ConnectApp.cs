using System;
using System.Runtime.InteropServices;

using Talmezo.Persistence;

namespace Talmezo.Connect
{
  /// <summary>
  /// Object that keeps track of the individual applications available to be run in the shell
  /// </summary>
  [ClassInterface(ClassInterfaceType.None), Guid("92C7BC71-6AB9-4E8F-8912-0BCAB97BE9CB")]
  public class ConnectApp: IConnectApp
  {
    #region Properties
    /// <summary>
    /// Index is -1 for a blank app. Otherwise it equals its key in AppDictionary.
    /// </summary>
    public int Index { get; protected set; }

    /// <summary> Type that describes the application type</summary>
    public AppTypes ApplicationType { get; protected set; }

    /// <summary> Should the app be closed between student clicks, or should the app instance be re-used for future clicks </summary>
	  public bool KeepApplicationOpen { get; protected set; }

    /// <summary> Wether to show the app in the task bar, always minimized, or always maximized </summary>
    public ShowTypes ShowIn { get; protected set; }

    /// <summary> Caption to use for TabBar buttons and Title Bar text when creating the App Shell</summary>
    public string Caption { get; protected set; }

    /// <summary> Filename of the application itself (for embedded apps this is the xml filename) </summary>
    public string ApplicationFilename { get; protected set; }

    /// <summary> For embedded apps: Folder containing the data </summary>
    public string PreviewFilename { get; protected set; }

    /// <summary> Query string to pass to the talmezo flash app (only used for embdded apps on the lesson) </summary>
    public string PreviewQuerystring { get; protected set; }

    /// <summary> ID of the app used to request specific instances later</summary>
    public string ApplicationID { get; protected set; }
    #endregion

    #region Public Methods

    /// <summary> Initializes a new instance of ConnectApp for a blank application </summary>
    public ConnectApp() {
      // ShowIn is not set here and stays at the enum's default value.
      this.Index = -1;
      this.ApplicationType = AppTypes.Unknown;
      this.KeepApplicationOpen = false;
      // The caption marks a blank app, whose Unknown type makes AppInstance.Start report an
      // unknown type.
      this.Caption = "[Invalid Application]";
      this.ApplicationFilename = "";
      this.PreviewFilename = "";
      this.PreviewQuerystring = "";
      this.ApplicationID = "";
    }

    /// <summary> Initializes a new instance of ConnectApp from a PersistedPropertiesCollection </summary>
    /// <param name="index">The index of the applicaion</param>
    /// <param name="ppcAppInfo">PersistedPropertiesCollection that describes the application</param>
    public ConnectApp(int index, PersistedPropertiesCollection ppcAppInfo) {
      // A missing collection falls back to an empty one, so every property takes its default
      // below.
      if(ppcAppInfo == null) {
        ppcAppInfo = new PersistedPropertiesCollection("appInfo");
      }

      this.Index = index;
      // The int is cast without checking, so a stored value outside AppTypes passes through and
      // Start treats it as unknown.
      this.ApplicationType = (AppTypes) ppcAppInfo.GetInt("ApplicationType", (int)AppTypes.Unknown);
      // KeepAppOpen is honoured only for executables, because Stop can only close or retain a
      // process.
      if(this.ApplicationType == AppTypes.Executable) {
        this.KeepApplicationOpen = ppcAppInfo.GetBoolean("KeepAppOpen", false);
      } else {
        this.KeepApplicationOpen = false;
      }

      this.ShowIn = (ShowTypes) ppcAppInfo.GetInt("ShowIn", (int)ShowTypes.Unknown);
      // With no stored caption, the app at index 3 shows "Application 3".
      this.Caption = ppcAppInfo.GetString("Caption", $"Application {index}");
      this.ApplicationFilename = ppcAppInfo.GetString("ApplicationFilename", "");
      this.PreviewFilename = ppcAppInfo.GetString("PreviewFilename", "");
      this.PreviewQuerystring = ppcAppInfo.GetString("PreviewQuerystring", "");
      this.ApplicationID = ppcAppInfo.GetString("ApplicationID", "");
    }
    #endregion
  }
}
