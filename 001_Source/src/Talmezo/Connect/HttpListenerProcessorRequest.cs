using System;
using System.IO;
using System.Text;
using System.Net;
using System.Collections.Specialized;

namespace Talmezo.Connect
{
  /// <summary>
  /// Adapts HttpListenerRequest to IProcessorRequest. Validation failures throw ResponderException
  /// carrying the HTTP status to send.
  /// </summary>
  class HttpListenerProcessorRequest : IProcessorRequest
  {
    #region Properties
    public HttpListenerRequest BaseRequest { get; protected set; }
    #endregion

    #region Implementation
    public HttpListenerProcessorRequest(HttpListenerRequest request) {
      this.BaseRequest = request;
    }

    // Propogate all properties and methods
    public Encoding ContentEncoding { get { return this.BaseRequest.ContentEncoding; } }
    public string HttpMethod { get { return this.BaseRequest.HttpMethod; } }
    public Stream InputStream { get { return this.BaseRequest.InputStream; } }
    public NameValueCollection QueryString { get { return this.BaseRequest.QueryString; } }
    public Uri Url { get { return this.BaseRequest.Url; } }
    public Uri UrlReferrer { get { return this.BaseRequest.UrlReferrer; } }

    /// <summary> Verifies the request method is POST. </summary>
    public void VerifyPostMethod() {
      // The comparison is case-sensitive and an exact match is required. Anything else is rejected
      // with 405.
      if (this.HttpMethod != "POST") {
        throw new ResponderException(string.Format("'{0}' request received, but this method requires 'POST'.", this.HttpMethod), 405);
      }
    }

    /// <summary> Verifies the parameter exists. </summary>
    /// <param name="name">The name of the parameter to check.</param>
    public void VerifyParameter(string name) {
      // Only an absent parameter fails. An empty value passes here.
      if (this.QueryString[name] == null) {
        throw new ResponderException(string.Format("{0} parameter not specified.", name), 400);
      }
    }

    /// <summary> Verifies the parameter exists, and has a non-empty value. </summary>
    /// <param name="name">The name of the parameter to check.</param>
    public void VerifyParameterValue(string name) {
      string value = this.QueryString[name];

      if (value == null ) {
        throw new ResponderException(string.Format("{0} parameter not specified.", name), 400);
      }

      if (value == "") {
        throw new ResponderException(string.Format("{0} parameter cannot be empty.", name), 400);
      }

    }

    public void VerifyInstanceId(ServerData data) {
      if (string.IsNullOrEmpty(this.GetInstanceID(data))) {
        throw new ResponderException("instanceid parameter not specified.", 400);
      }
    }

    /// <summary> Parses a boolean value from a query string, returning the passed defaultValue if the field does not exist. </summary>
    /// <param name="name">The field name to check</param>
    /// <param name="defaultValue">The value to return if the field is empty</param>
    /// <returns></returns>
    public bool GetBoolean(string name, bool defaultValue = false) {
      try {
        // A missing parameter throws on ToLower and is caught, so it yields defaultValue. Any
        // value other than "true" or "false", in any case, also yields defaultValue.
        switch (this.QueryString[name].ToLower()) {
          case "true":
            return true;
          case "false":
            return false;
          default:
            return defaultValue;
        }
      } catch {
        return defaultValue;
      }
    }

    /// <summary> Pulls the POST data out of the HTTP request. </summary>
    /// <param name="verifyNonempty">Whether or not we should consider an empty request an error.</param>
    /// <returns>The POST data retrieved from the request.</returns>
    public string GetPostdataString(bool verifyNonempty) {
      // Disposes the request's input stream, so the body can be read only once.
      using (Stream inputStream = this.InputStream) {
        using (StreamReader reader = new StreamReader(inputStream, this.ContentEncoding)) {
          string data = reader.ReadToEnd();
          if (string.IsNullOrEmpty(data) & verifyNonempty) {
            throw new ResponderException("POST data cannot be empty.", 400);
          }
          return data;
        }
      }
    }

    /// <summary> Finds an instance ID in the request </summary>
    /// <returns>The instance ID, or empty string if one cannot be found</returns>
    public string GetInstanceID(ServerData data) {
      // The order is the query string, then the URL's first segment, then the referrer's first
      // segment. A segment counts only when it is a key of RunningApplications.
      if (!string.IsNullOrEmpty(this.QueryString["instanceid"])) {
        return this.QueryString["instanceid"];
      }
      if (data == null) {
        return "";
      }
      if (this.Url.Segments.Length > 1 && data.RunningApplications.ContainsKey(IDFromSegment(this.Url.Segments[1]))) {
        return IDFromSegment(this.Url.Segments[1]);
      } else if (this.UrlReferrer != null && this.UrlReferrer.Segments.Length > 1 && data.RunningApplications.ContainsKey(IDFromSegment(this.UrlReferrer.Segments[1]))) {
        return IDFromSegment(this.UrlReferrer.Segments[1]);
      }

      return "";
    }

    /// <summary>
    /// This does not unescape, so the segment must equal the key exactly as it is written in the
    /// URL.
    /// </summary>
    protected string IDFromSegment(string segment) {
      if (segment.EndsWith("/")) {
        return segment.Remove(segment.Length - 1);
      }

      return segment;

    }
    #endregion

  } // HttpListenerProcessorRequest class
}
