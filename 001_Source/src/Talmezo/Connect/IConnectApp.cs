/*
 * Read-only COM view of one registered application: its index, launch type, where it shows,
 * caption, application and preview filenames, preview query string, whether it stays open, and its
 * ID. Fixed DispIds keep late-bound member bindings stable.
 */
using System.Runtime.InteropServices;

namespace Talmezo.Connect
{
    [Guid("85EA832A-1ADA-417E-8FEC-8DC9016232C4")]
    public interface IConnectApp
    {
        [DispId(101)]
        int Index { get; }

        [DispId(102)]
        AppTypes ApplicationType { get; }

        [DispId(103)]
        ShowTypes ShowIn { get; }

        [DispId(104)]
        string Caption { get; }

        [DispId(105)]
        string ApplicationFilename { get; }

        [DispId(106)]
        string PreviewFilename { get; }

        [DispId(107)]
        string PreviewQuerystring { get; }

        [DispId(108)]
        bool KeepApplicationOpen { get; }

        [DispId(109)]
        string ApplicationID { get; }
    }
}
