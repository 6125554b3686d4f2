/*
 * Handler signature for storyboard selection, receiving SelectStoryboardEventArgs.
 */
namespace Talmezo.Connect
{
    internal delegate void SelectStoryboardEventHandler(object sender, SelectStoryboardEventArgs e);
}
