/*
 * Internal view of an incoming HTTP request: the method, URL, referrer, query string, body stream
 * and encoding. It also declares helpers that verify the POST method, parameters and instance ID,
 * and that read booleans or the body text.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace Talmezo.Connect
{
    internal interface IProcessorRequest
    {
        void VerifyPostMethod();
        void VerifyParameter(string name);
        void VerifyParameterValue(string name);
        void VerifyInstanceId(ServerData data);
        bool GetBoolean(string name, bool defaultValue = false);
        string GetPostdataString(bool verifyNonempty);
        string GetInstanceID(ServerData data);
        Encoding ContentEncoding { get; }
        string HttpMethod { get; }
        Stream InputStream { get; }
        NameValueCollection QueryString { get; }
        Uri Url { get; }
        Uri UrlReferrer { get; }
    }
}
