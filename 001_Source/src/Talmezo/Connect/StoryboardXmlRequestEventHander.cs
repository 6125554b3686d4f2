/*
 * Handler signature for storyboard XML requests, receiving StoryboardXmlRequestEventArgs.
 */
namespace Talmezo.Connect
{
    internal delegate void StoryboardXmlRequestEventHander(object sender, StoryboardXmlRequestEventArgs e);
}
