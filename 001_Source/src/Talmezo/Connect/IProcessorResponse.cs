/*
 * Internal view of an HTTP response: content type, content length, status code and description,
 * and output stream.
 */
using System.IO;

namespace Talmezo.Connect
{
    internal interface IProcessorResponse
    {
        string ContentType { get; set; }
        long ContentLength64 { get; set; }
        Stream OutputStream { get; }
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
    }
}
