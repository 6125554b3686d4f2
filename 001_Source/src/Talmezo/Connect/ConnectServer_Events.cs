using System.Runtime.InteropServices;

namespace Talmezo.Connect
{
    /// <summary>
    /// COM clients bind to this GUID and see the interface as dispatch-only, so changing either
    /// breaks existing event sinks. A handler hands its answer back through the ref parameters
    /// (LessonXML, SBXML, ImagePath); the server reads whatever is left there after the call.
    /// </summary>
    [Guid("D6B59936-BCAD-4A8F-A132-2A7F3541F4E9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ConnectServer_Events
    {
        /// <summary>
        /// Callback to retrieve the XML representation of a single lesson
        /// </summary>
        /// <param name="LessonID">The ID of the lesson whose XML needs to be retrieved</param>
        /// <param name="LessonXML">The XML string for the lesson</param>
        void LessonXMLRequest(string LessonID, ref string LessonXML);

        /// <summary>
        /// Callback to retrieve the XML representation of a storyboard
        /// </summary>
        /// <param name="SBID">The ID of the storyboard whose XML needs to be retrieved</param>
        /// <param name="SBXML">The XML string for the storyboard</param>
        void StoryboardXMLRequest(string SBID, ref string SBXML);

        /// <summary>
        /// Callback when the server has received an updated XML string representing the lesson
        /// </summary>
        /// <param name="LessonXML">The XML string for the entire lesson.</param>
        void UpdateLessonXML(string LessonXML);

        /// <summary>
        /// Callback when the server has received an updated XML string representing the storyboard
        /// </summary>
        /// <param name="StoryboardXML">The XML string for the storyboard.</param>
        void UpdateStoryboardXML(string StoryboardXML);

        /// <summary>
        /// Notifies the program that the user has requested to select a specific storyboard
        /// </summary>
        /// <param name="SBID">The ID of the storyboard to select</param>
        void SelectStoryboard(string SBID);

        /// <summary>
        /// Callback to retrieve the path of an image of a storyboard's canvas
        /// </summary>
        /// <param name="LessonID">The ID of the lesson holding the storyboard</param>
        /// <param name="SBID">The ID of the storyboard</param>
        /// <param name="Scale">The scale of the image</param>
        /// <param name="ImagePath">The path of the image file</param>
        void CanvasImageRequest(string LessonID, string SBID, int Scale, ref string ImagePath);
    }
}
