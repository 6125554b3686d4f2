/*
 * Handler signature for property selection, receiving SelectPropertyEventArgs.
 */
namespace Talmezo.Connect.events
{
    internal delegate void SelectPropertyEventHandler(object sender, SelectPropertyEventArgs e);
}
