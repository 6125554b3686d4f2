/*
 * Takes a media root, optional filters and an optional file name from the command line, passing
 * empty strings for the missing ones to SelectAsset, and prints the picker's version and file name
 * on standard error and the returned asset on standard output.
 */
using System;
using Talmezo.Components.AssetPicker;

namespace AssetPickerExample
{
    /// <summary>
    /// Opens the asset picker on a media root and prints what it returns.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: AssetPickerExample <mediaRoot> [filters] [filename]");
                return 2;
            }

            var picker = new AssetPicker();
            Console.Error.WriteLine("AssetPicker {0} ({1})", picker.DLLVersion, picker.DLLFilename);
            Console.WriteLine(picker.SelectAsset("Select an asset", args[0], args.Length > 1 ? args[1] : "", true, args.Length > 2 ? args[2] : "", 0));
            return 0;
        }
    }
}
