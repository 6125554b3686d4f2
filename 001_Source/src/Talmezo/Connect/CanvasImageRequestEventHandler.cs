/*
 * Handler signature for canvas image requests, receiving sender and CanvasImageRequestEventArgs.
 */
namespace Talmezo.Connect
{
    internal delegate void CanvasImageRequestEventHandler(object sender, CanvasImageRequestEventArgs e);
}
