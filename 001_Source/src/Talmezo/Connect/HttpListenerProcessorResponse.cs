namespace Talmezo.Connect
{
    using System.IO;
    using System.Net;

    /// <summary>
    /// Wrapper class in order to allow the majority of the server's code to remain
    /// agnostic to the actual interface it is running on.
    /// </summary>
    class HttpListenerProcessorResponse : IProcessorResponse
    {
        public HttpListenerProcessorResponse(HttpListenerResponse response)
        {
            this.BaseResponse = response;
        }

        //
        //  This is the reason for the class ... really just this data.
        //
        public HttpListenerResponse BaseResponse { get; protected set; }

        //
        //  These are just copies for function calls, etc. 
        //
        public string ContentType
        {
            get { return this.BaseResponse.ContentType; }
            set { this.BaseResponse.ContentType = value; }
        }
        public long ContentLength64
        {
            get { return this.BaseResponse.ContentLength64; }
            set { this.BaseResponse.ContentLength64 = value; }
        }

        public Stream OutputStream
        {
            get { return this.BaseResponse.OutputStream; }
        }

        public int StatusCode
        {
            get { return this.BaseResponse.StatusCode; }
            set { this.BaseResponse.StatusCode = value; }
        }
        
        public string StatusDescription
        {
            get { return this.BaseResponse.StatusDescription; }
            // Control characters are stripped because the description is written into the HTTP
            // status line, where CR or LF would break the response.
            set { this.BaseResponse.StatusDescription = StripControlChars(value); }
        }

        /// <summary>
        /// This marginally attempts to prevent the user from breaking (anything) that needs to
        /// get to the communication channel.
        /// </summary>
        /// <remarks>
        /// This should really be limited to being protected (and maybe "private").  But, we
        /// need to be able to run some exception handler tests on occasion.  That's the
        /// purpose of the final declaration ... It has to be kept at the public level for the
        /// tests.
        /// </remarks>
        /// <param name="message">String to strip.</param>
        /// <returns>String that does not contain any (likely) harmful control characters.</returns>
        public static string StripControlChars(string message)
        {
            // Keeps tab, and drops every other code below 32 and 127. Only the low byte is tested:
            // U+010D (low byte 0x0D) is dropped, while U+0141 (low byte 0x41) is kept. A null
            // message throws.
            System.Text.StringBuilder result;
            result = new System.Text.StringBuilder();

            for (int i = 0; i < message.Length; ++i )
            {
                char ch;
                ch = (char) (255 & message[i]);
                if (ch <= 31)
                {
                    if( (ch == '\t') )
                    {
                        result.Append(message[i]);
                    }
                }
                else if(ch != 127)
                {
                    result.Append(message[i]);
                }
            }

            return result.ToString();
        }
    }

}
