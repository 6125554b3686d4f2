using System;
using System.IO;

namespace Talmezo.Connect
{
  /// <summary> Determines the content type of the files the server sends </summary>
  internal static class MimeTypeParser
  {
    /// <summary> Gets the MIME type of a file by its extension; a precompressed file (.gz, .br) has the type of the file it holds. </summary>
    public static string GetMimeType(string filename, ServerData data) {
      string extension = Path.GetExtension(filename);
      if (extension.Equals(".gz", StringComparison.OrdinalIgnoreCase) || extension.Equals(".br", StringComparison.OrdinalIgnoreCase)) {
        // Only the outer extension is dropped, case-insensitively, so "app.JS.GZ" is looked up as
        // "app.JS".
        filename = Path.GetFileNameWithoutExtension(filename);
      }

      return System.Web.MimeMapping.GetMimeMapping(filename);
    }
  }
}
