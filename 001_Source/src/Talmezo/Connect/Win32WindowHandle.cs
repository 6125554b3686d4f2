namespace Talmezo.Connect
{
    using System;
    using System.Windows.Forms;

    //
    //  This is to work around parameters needed for the underlying Win32 APIs
    //  that require an object solely based on the handle.  The managed
    //  application constructing this object really doesn't have any of the
    //  HWNDs ... Is there an easier way to do this?
    //
    class Win32WindowHandle : IWin32Window
    {
        public IntPtr Handle { get; protected set; }

        public Win32WindowHandle(int hWnd)
        {
            // The int is widened into an IntPtr, which lets a raw window handle be passed wherever
            // an IWin32Window is required.
            this.Handle = new IntPtr(hWnd);
        }
    }
}
