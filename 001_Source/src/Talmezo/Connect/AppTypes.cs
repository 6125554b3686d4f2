using System.Runtime.InteropServices;

namespace Talmezo.Connect
{
    /// <summary>
    /// Exposed to COM, so values follow member order (0 to 3); inserting or reordering members
    /// changes what existing clients receive.
    /// </summary>
    [Guid("31D587B1-5496-4DB8-B497-6F6FEE26245B")]
    public enum AppTypes
    {
        /// <summary>
        /// The type of app is unknown
        /// </summary>
        Unknown,
        /// <summary>
        /// Launch an external browser to preview the application
        /// </summary>
        ExternalBrowser,
        /// <summary>
        /// Launch the native Windows executable from the filesystem
        /// </summary>
        Executable,
        /// <summary>
        /// Launch a browser within a control on the form to preview the application
        /// </summary>
        InternalBrowser
    }
}
