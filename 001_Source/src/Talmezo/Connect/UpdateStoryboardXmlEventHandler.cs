/*
 * Handler signature for updated storyboard XML, receiving UpdateStoryboardXmlEventArgs.
 */
namespace Talmezo.Connect
{
    internal delegate void UpdateStoryboardXmlEventHandler(object sender, UpdateStoryboardXmlEventArgs e);
}
