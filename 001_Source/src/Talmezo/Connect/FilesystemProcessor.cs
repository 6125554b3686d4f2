/*
 * Serves lesson XML and files over the local HTTP listener by mapping the first one or two URL
 * path segments to a lesson, a lesson's media folder, a running shell or a running application.
 * GetUrlType classifies the URL against ServerData, and ProcessRequest then either writes lesson
 * XML directly or builds a file path in GetFilename from GetPathOf and GetRelativeFilename. Files
 * are streamed whole, and audio or video is streamed with single byte-range support through
 * ServeMediaWithOptionalRange and CopyBytes. Classification must run before GetPathOf, because
 * testing a segment as a lesson ID caches the LessonInfo that the media branch later reads from
 * ServerData.Lessons.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Net;

namespace Talmezo.Connect
{
  #region Support Classes
  class FilesystemProcessor
  {

    #region Internal Methods
    /// <summary>
    /// Builds a short-lived processor only to classify the URL; classification can add cached
    /// LessonInfo entries to ServerData for the segments it tests.
    /// </summary>
    public static bool IsFilesystemRequest(IProcessorRequest request, ServerData data) {
      FilesystemProcessor fsp = new FilesystemProcessor(data);
      FilesystemUrlTypes urlType = fsp.GetUrlType(request.Url);
 
      return urlType != FilesystemUrlTypes.Unknown;
    }
    #endregion

    #region Properties
    public ServerData Data { get; protected set; }
    #endregion

    #region Public Methods
    public FilesystemProcessor(ServerData data) {
      this.Data = data;
    }

    /// <summary>
    /// Returns false only when the URL is not one this processor recognises; every other outcome,
    /// including 404 and 500, returns true, and the finally block closes the output stream.
    /// </summary>
    public bool ProcessRequest(HttpListenerProcessorRequest request, HttpListenerProcessorResponse response) {
      FilesystemUrlTypes urlType = this.GetUrlType(request.Url);

      //verify url  
      if ((urlType == FilesystemUrlTypes.Unknown)) {
        return false;
      }

      try {
        if (urlType == FilesystemUrlTypes.LessonXml) {
          response.StatusCode = 200;
          response.ContentType = "application/xml";
          string lessonId = this.GetLessonId(request.Url, urlType);
          // Lesson XML is sent neither optimized nor formatted.
          System.Xml.XmlElement lessonXml = this.Data.GetLessonXml(lessonId, false, false);
          byte[] buffer = Encoding.UTF8.GetBytes(lessonXml.OuterXml);
          response.ContentLength64 = buffer.Length;
          response.OutputStream.Write(buffer, 0, buffer.Length);
          return true;
        }

        // An empty filename covers an unmatched shell or application and any path resolving
        // outside its base folder, all reported as 404.
        string filename = this.GetFilename(request.Url, urlType);
        if (string.IsNullOrWhiteSpace(filename)) {
          response.StatusCode = 404;
          response.StatusDescription = "File '" + request.Url.AbsolutePath + "' was not found.";
          return true;
        }
        if (!File.Exists(filename)) {
          response.StatusCode = 404;
          response.StatusDescription = "File '" + request.Url.AbsolutePath + "' was not found.";
          return true;
        }

        string mimeType = MimeTypeParser.GetMimeType(filename, this.Data);

        //if the request is a HEAD request, just send teh header back, don't send the data
        if (request.HttpMethod.Equals("HEAD", StringComparison.OrdinalIgnoreCase)) {
          // HEAD takes its size from FileInfo without opening the file, and returns before the
          // no-cache headers below are added.
          response.StatusCode = 200;
          response.ContentType = mimeType;
          FileInfo fi = new FileInfo(filename);
          response.ContentLength64 = fi.Length;
          AddContentEncodingHeaderIfPrecompressed(filename, response);
          return true;
        }

        // These no-cache headers reach both the media and the whole-file responses, but not HEAD
        // or lesson XML responses.
        response.BaseResponse.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
        response.BaseResponse.Headers.Add("Pragma", "no-cache");
        response.BaseResponse.Headers.Add("Expires", "0");

        // Any MIME type containing "video" or "audio" goes through range handling, which adds
        // Accept-Ranges but no Content-Encoding header.
        if (mimeType.IndexOf("video", StringComparison.OrdinalIgnoreCase) >= 0 ||
            mimeType.IndexOf("audio", StringComparison.OrdinalIgnoreCase) >= 0) {
          ServeMediaWithOptionalRange(request, response, filename, mimeType);
          return true;
        }

        response.StatusCode = 200;
        response.ContentType = mimeType;
        AddContentEncodingHeaderIfPrecompressed(filename, response);

        // The length is set before copying because it becomes the Content-Length header of the
        // response.
        using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          response.ContentLength64 = fs.Length;
          fs.CopyTo(response.OutputStream);
        }
        return true;
      } catch (HttpListenerException ex) {
        Trace.TraceInformation("HttpListenerException '" + ex.Message + "' for " + request.Url.AbsolutePath);
      } catch (Exception ex) {
        // Any other failure, such as a file read error, is logged and reported as 500.
        response.StatusCode = 500;
        response.StatusDescription = "Error occurred while retrieving " + request.Url.AbsolutePath + ".";
        Trace.TraceError(ex.ToString());
      } finally {
        // Closing the stream here completes the response on every path, including the early 404
        // and HEAD returns.
        response.OutputStream.Close();
      }

      return true;
    }

    /// <summary>
    /// Decides the encoding from the file extension alone, e.g. app.js.gz gets Content-Encoding
    /// gzip.
    /// </summary>
    private static void AddContentEncodingHeaderIfPrecompressed(string filename, HttpListenerProcessorResponse response) {
      if (filename.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) {
        response.BaseResponse.Headers.Add("Content-Encoding", "gzip");
      } else if (filename.EndsWith(".br", StringComparison.OrdinalIgnoreCase)) {
        response.BaseResponse.Headers.Add("Content-Encoding", "br");
      }
    }

    /// <summary>
    /// Handles one range written as bytes=start-end, bytes=start- or bytes=-suffix; anything else,
    /// such as several comma-separated ranges, gets 416 with no body.
    /// </summary>
    private static void ServeMediaWithOptionalRange(HttpListenerProcessorRequest request, HttpListenerProcessorResponse response, string filename, string mimeType) {
      using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        long totalLength = fs.Length;
        response.BaseResponse.Headers.Add("Accept-Ranges", "bytes");
        response.ContentType = mimeType;

        string rangeHeader = request.BaseRequest.Headers["Range"];
        // No Range header means the whole file is sent with 200.
        if (string.IsNullOrWhiteSpace(rangeHeader)) {
          response.StatusCode = 200;
          response.ContentLength64 = totalLength;
          fs.CopyTo(response.OutputStream);
          return;
        }

        if (!rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) {
          response.StatusCode = 416;
          response.StatusDescription = "Requested Range Not Satisfiable";
          return;
        }

        string[] rangeParts = rangeHeader.Substring("bytes=".Length).Trim().Split('-');
        long suffixLength;
        // A suffix of 500 on a 2000-byte file becomes start 1500 with an open end; a suffix longer
        // than the file clamps the start to 0.
        if (rangeParts.Length == 2 && string.IsNullOrWhiteSpace(rangeParts[0]) && long.TryParse(rangeParts[1], out suffixLength) && suffixLength > 0) {
          //a suffix range asks for the last bytes of the file
          rangeParts = new[] { Math.Max(0, totalLength - suffixLength).ToString(), "" };
        }
        if (rangeParts.Length != 2 || string.IsNullOrWhiteSpace(rangeParts[0])) {
          response.StatusCode = 416;
          response.StatusDescription = "Requested Range Not Satisfiable";
          return;
        }

        long start;
        // A start at or past the end cannot be served, so an empty file answers 416 to every
        // range.
        if (!long.TryParse(rangeParts[0], out start) || start < 0 || start >= totalLength) {
          response.StatusCode = 416;
          response.StatusDescription = "Requested Range Not Satisfiable";
          return;
        }

        long end;
        if (string.IsNullOrWhiteSpace(rangeParts[1])) {
          end = totalLength - 1;
        } else if (!long.TryParse(rangeParts[1], out end)) {
          response.StatusCode = 416;
          response.StatusDescription = "Requested Range Not Satisfiable";
          return;
        } else if (end < start) {
          response.StatusCode = 416;
          response.StatusDescription = "Requested Range Not Satisfiable";
          return;
        } else {
          // For a 1000-byte file, bytes=900-5000 is clamped to 900-999, sending 100 bytes with
          // Content-Range bytes 900-999/1000.
          end = Math.Min(end, totalLength - 1);
        }

        long bytesToSend = end - start + 1;

        response.StatusCode = 206;
        response.StatusDescription = "Partial Content";
        response.ContentLength64 = bytesToSend;
        response.BaseResponse.Headers.Add("Content-Range", $"bytes {start}-{end}/{totalLength}");

        // Seeks to the start and copies exactly the counted bytes, not the rest of the file.
        fs.Position = start;
        CopyBytes(fs, response.OutputStream, bytesToSend);
      }
    }

    /// <summary>
    /// Copies up to bytesToCopy bytes in 64 KB chunks, stopping early if the input runs out.
    /// </summary>
    private static void CopyBytes(Stream input, Stream output, long bytesToCopy) {
      byte[] buffer = new byte[65536];
      long remaining = bytesToCopy;

      while (remaining > 0) {
        // The minimum never exceeds 65536, so the cast to int cannot overflow.
        int chunkSize = (int)Math.Min(buffer.Length, remaining);
        int read = input.Read(buffer, 0, chunkSize);
        if (read <= 0) {
          break;
        }

        output.Write(buffer, 0, read);
        remaining -= read;
      }
    }

    /// <summary> Determines if the URL is a media request, and what type. </summary>
    /// <param name="Url">The URL to parse</param>
    /// <returns></returns>
    protected FilesystemUrlTypes GetUrlType(Uri Url) {
      //standard talmezo files
      if (Url == null || Url.Segments.Length < 2) {
        // Uri.Segments begins with "/" and keeps trailing slashes, so /a/b gives "/", "a/", "b";
        // fewer than two segments means the bare root.
        return FilesystemUrlTypes.Unknown;
      }

      //verify type of request

      // /shellid/lessonid/ -> shell lesson xml request
      if (Url.Segments.Length == 3 && this.IsShellID(Url.Segments[1]) && this.IsLessonID(Url.Segments[2])) {
        // Checks run in this order, so the earliest matching test decides the type; lesson XML
        // needs an exact segment count while file types accept any depth.
        return FilesystemUrlTypes.LessonXml;
      }

      // /lessonid/ ->  lesson xml request
      if (Url.Segments.Length == 2 && this.IsLessonID(Url.Segments[1])) {
        return FilesystemUrlTypes.LessonXml;
      }

      // /shellid/mediaid/... -> lesson media request
      if (Url.Segments.Length >= 3 && this.IsShellID(Url.Segments[1]) && this.IsMediaID(Url.Segments[2])) {
        return FilesystemUrlTypes.LessonMedia;
      }

      // /mediaid/... -> lesson media request
      if (Url.Segments.Length >= 2 && this.IsMediaID(Url.Segments[1])) {
        return FilesystemUrlTypes.LessonMedia;
      }

      // /shellid/... -> shell file request
      if (Url.Segments.Length >= 2 && this.IsShellID(Url.Segments[1])) {
        return FilesystemUrlTypes.ShellFile;
      }

      // Checked after shells, so a segment that is also a shell ID is served as a shell file.
      if (Url.Segments.Length >= 2 && this.IsApplicationID(Url.Segments[1])) {
        return FilesystemUrlTypes.ApplicationFile;
      }

      return FilesystemUrlTypes.Unknown;
    }

    /// <summary> Determines teh equivalent ID for a URL segment  </summary>
    /// <param name="segment">URL Segment to act upon</param>
    /// <returns>ID to use for verification</returns>
    protected string IDFromSegment(string segment) {
      // Strips one trailing slash and unescapes percent-encoding, e.g. "my%20lesson/" becomes "my
      // lesson".
      if (segment.EndsWith("/")) {
        segment = segment.Remove(segment.Length - 1);
      }

			return System.Uri.UnescapeDataString(segment);
    }

    protected bool IsLessonID(string segment) {
      //remove any trailing slashes
      segment = this.IDFromSegment(segment);

      // GetLessonInfo caches a LessonInfo for the ID whether or not the lesson exists in the
      // course.
      return this.Data.GetLessonInfo(segment).Exists;
    }

    protected bool IsMediaID(string segment) {
      //remove any trailing slashes
      segment = this.IDFromSegment(segment);

      // A media ID is the lesson ID with the media- prefix, so media-L1 is valid only if lesson L1
      // exists.
      string lessonId = LessonInfo.GetLessonIDFromMediaID(segment);
      if(string.IsNullOrEmpty(lessonId)) {
        return false;
      }

      return this.IsLessonID(lessonId);
    }

    protected bool IsShellID(string segment) {
      //remove any trailing slashes
      segment = this.IDFromSegment(segment);

      //now do the check
      foreach (AppInstance app in this.Data.RunningApplications.Values) {
        if (app.ShellID == segment) {
          return true;
        }
      }

      return false;
    }

    protected bool IsApplicationID(string segment) {
      //remove any trailing slashes
      segment = this.IDFromSegment(segment);

      //is it the instanceid?
      if (this.Data.RunningApplications.ContainsKey(segment)) {
        // An instance key matches first; otherwise any running instance whose application ID
        // equals the segment matches.
        return true;
      }

      //is it the applicationid
      foreach (AppInstance app in this.Data.RunningApplications.Values) {
        if (app.ApplicationID == segment) {
          return true;
        }
      }

      return false;
    }

    protected string GetLessonId(Uri Url, FilesystemUrlTypes urlType) {
      if (urlType != FilesystemUrlTypes.LessonXml) {
        return "";
      }

      //hanle shell version
      if (this.IsLessonID(this.IDFromSegment(Url.Segments[1]))) {
        // With /lessonid/ the first segment is the lesson; otherwise the shell form
        // /shellid/lessonid/ holds it in the second.
        return this.IDFromSegment(Url.Segments[1]);
      } else {
        return this.IDFromSegment(Url.Segments[2]);
      }
    }

    /// <summary> Determines the full path to the file to serve. </summary>
    /// <param name="Url">The URL to parse</param>
    /// <returns>The filename of the requested resources, or an empty string if the URL is invalid, or is to a send-lesson-xml command.</returns>
    protected string GetFilename(Uri Url, FilesystemUrlTypes urlType) {
      if (urlType == FilesystemUrlTypes.LessonXml || urlType == FilesystemUrlTypes.Unknown) {
        return "";
      }

      string shellPath = this.GetPathOf(Url, urlType);

      if (string.IsNullOrWhiteSpace(shellPath)) {
        return "";
      }

      //get the trailing portion, after the media id
      string relativeFilename = this.GetRelativeFilename(Url, urlType);
			// Turns any slash left inside a segment, such as one from an escaped %2F, into the
			// platform separator.
			relativeFilename = (relativeFilename ?? "").Replace('/', Path.DirectorySeparatorChar);

      string baseFullPath = Path.GetFullPath(shellPath);
      // GetFullPath collapses . and .. parts, so the prefix test compares the real target with the
      // base folder.
      string resolvedPath = Path.GetFullPath(Path.Combine(baseFullPath, relativeFilename));

      string basePrefix = baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFullPath : baseFullPath + Path.DirectorySeparatorChar;
      // With base C:\media\L1, ..\other\a.png resolves to C:\media\other\a.png and is rejected, as
      // is a sibling such as C:\media\L1x thanks to the trailing separator; a request naming no
      // file resolves to the folder itself and fails too.
      if (!resolvedPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase)) {
        return "";
      }

      return resolvedPath;
    }
    #endregion

    #region Private Methods

    /// <summary> Determines the directory of the request. </summary>
    /// <param name="urlType">The URL Type for the request.</param>
    /// <returns>The directory the request belongs to.</returns>
    protected string GetPathOf(Uri Url, FilesystemUrlTypes urlType) {
      //determine the right base folder
      switch (urlType) {
        case FilesystemUrlTypes.LessonXml:
          return "";
        case FilesystemUrlTypes.LessonMedia:
          string lessonId;
          if (this.IsMediaID(Url.Segments[1])) {
            lessonId = LessonInfo.GetLessonIDFromMediaID(this.IDFromSegment(Url.Segments[1]));
          } else {
            lessonId = LessonInfo.GetLessonIDFromMediaID(this.IDFromSegment(Url.Segments[2]));
          }
          // The entry exists because classification already ran IsMediaID, whose lesson lookup
          // cached it.
          LessonInfo lessonInfo = this.Data.Lessons[lessonId];
          return lessonInfo.MediaPath;
        case FilesystemUrlTypes.ShellFile:
          string shellId = this.IDFromSegment(Url.Segments[1]);
          // The first running instance with a matching shell ID wins; with none, the empty path
          // leads to 404.
          foreach (string instanceId in this.Data.RunningApplications.Keys) {
            if (this.Data.RunningApplications[instanceId].ShellID == shellId) {
              return this.Data.RunningApplications[instanceId].ShellPath;
            }
          }
          return "";
        case FilesystemUrlTypes.ApplicationFile:
          string instanceOrAppId = this.IDFromSegment(Url.Segments[1]);
          // match either the instance id or the application id
          foreach (string key in this.Data.RunningApplications.Keys) {
            // Instance key and application ID are both tested per entry in one pass, so the first
            // entry matching either wins.
            if (key == instanceOrAppId) {
              return this.Data.RunningApplications[key].ApplicationPath;
            }
            if (this.Data.RunningApplications[key].ApplicationID == instanceOrAppId) {
              return this.Data.RunningApplications[key].ApplicationPath;
            }
          }
          return "";
        default:
          return "";
      }
    }

    /// <summary> 
    /// Gets the relative path to the file. 
    /// If LessonMedia: Relative path from the media folder
    /// If ShellFile: Relative path from the shell base folder
    /// </summary>
    /// <param name="urlType">The URL Type to get the trailing filename portion of.</param>
    /// <returns>The filename</returns>
    protected string GetRelativeFilename(Uri Url, FilesystemUrlTypes urlType) {
      // Joins the segments after the ID segment with the platform separator, e.g.
      // /shell1/img/a.png gives img\a.png on Windows.
      StringBuilder builder = new StringBuilder();

      switch (urlType) {
        case FilesystemUrlTypes.LessonMedia:
          if (this.IsMediaID(Url.Segments[1])) {
            for (int i = 2; i < Url.Segments.Length; i++) {
              builder.Append(Path.DirectorySeparatorChar);
              builder.Append(this.IDFromSegment(Url.Segments[i]));
            }
          } else {
            // Shell-prefixed media URLs, /shellid/media-L1/..., start after both ID segments.
            for (int i = 3; i < Url.Segments.Length; i++) {
              builder.Append(Path.DirectorySeparatorChar);
              builder.Append(this.IDFromSegment(Url.Segments[i]));
            }
          }
          break;
        case FilesystemUrlTypes.ShellFile:
        case FilesystemUrlTypes.ApplicationFile:
          for (int i = 2; i < Url.Segments.Length; i++) {
            builder.Append(Path.DirectorySeparatorChar);
            builder.Append(this.IDFromSegment(Url.Segments[i]));
          }
          break;
        default:
          break;
      }

      string output = builder.ToString();

      // Drops the leading separator so Path.Combine treats the result as relative instead of
      // returning it unchanged as a rooted path.
      if (output.StartsWith(Path.DirectorySeparatorChar.ToString())) {
        return output.Remove(0, 1);
      } else {
        return output;
      }
    }
    #endregion

  } //end class FilesystemProcessor
  #endregion

}
