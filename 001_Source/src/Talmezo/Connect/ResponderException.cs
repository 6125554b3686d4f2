using System;

namespace Talmezo.Connect
{
  /// <summary> Exception that ends a request with an HTTP status code (and optionally a JSON body) </summary>
  internal class ResponderException : Exception
  {
    #region Properties
    public int HttpStatusCode { get; protected set; }
    public string OutputJson { get; protected set; }
    #endregion

    #region Public Methods
    /// <summary>
    /// httpStatusCode is the status to send, e.g. 404. outputJson is an empty string when no body
    /// is given.
    /// </summary>
    public ResponderException(string message, int httpStatusCode, string outputJson = "") : base(message) {
      this.HttpStatusCode = httpStatusCode;
      this.OutputJson = outputJson;
    }
    #endregion
  }
}
