/*
 * Handler signature for lesson XML requests, receiving LessonXmlRequestEventArgs.
 */
namespace Talmezo.Connect
{
    internal delegate void LessonXmlRequestEventHandler(object sender, LessonXmlRequestEventArgs e);
}
