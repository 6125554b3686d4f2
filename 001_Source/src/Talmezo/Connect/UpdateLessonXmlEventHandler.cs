/*
 * Handler signature for updated lesson XML, receiving UpdateLessonXmlEventArgs.
 */
namespace Talmezo.Connect
{
    internal delegate void UpdateLessonXmlEventHandler(object sender, UpdateLessonXmlEventArgs e);
}
