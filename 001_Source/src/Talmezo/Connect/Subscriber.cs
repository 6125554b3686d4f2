namespace Talmezo.Connect
{
    using System;
    using System.Text;

    /// <summary>
    /// This class represents details and state for a subscriber.
    /// </summary>
    class Subscriber
    {
        internal int DiagnosticClientPort;
        internal DateTime DiagnosticCreatedUtc = DateTime.UtcNow;

        /// <summary>
        /// The pipeline back to the subscriber.
        /// </summary>
        public IProcessorResponse Response { get; protected set; }

        /// <summary>
        /// The subscriber's internal unique identifier.
        /// </summary>
        public string SubscriberID { get; protected set; }

        /// <summary>
        /// Create a new subscriber.
        /// </summary>
        /// <param name="response">A valid response channel to send the message(s).</param>
        public Subscriber(IProcessorResponse response)
        {
            this.Response = response;
            // A new hyphenated GUID, used as this subscriber's key in SubscriberDictionary.
            this.SubscriberID = Guid.NewGuid().ToString("D");
        }

        /// <summary>
        /// Tells whether the information can still be sent to the subscriber.
        /// </summary>
        /// <returns>True if the Response object is still a valid response channel to send the message(s); otherwise, false.</returns>
        public bool IsActive
        {
            // Response is cleared after the first Notify, so a subscriber receives at most one
            // message.
            get { return (this.Response != null); }
        }

        /// <summary>
        /// Send an update to the subscriber via its response channel.
        /// </summary>
        public void Notify(Notification message)
        {
            this.Notify(JsonConverter.ToJson(message).ToString());
        }

        /// <summary>
        /// Send an update to the subscriber via its response channel.
        /// </summary>
        public void Notify(string message)
        {
            // Every call after the first returns here without writing.
            if(this.Response == null)
            {
                return;
            }

            try
            {
                this.Response.ContentType = "text/plain";
                var output = Encoding.UTF8.GetBytes(message);
                // Length is the UTF-8 byte count, not the char count: "é" is one char but two
                // bytes.
                this.Response.ContentLength64 = output.Length;
                this.Response.OutputStream.Write(output, 0, output.Length);
            }
            catch (Exception ex)
            {
                ConnectDiagnostics.Record("response_write_failed", "", this.SubscriberID, -1, 0,
                    ex.GetType().Name);
                try
                {
                    this.Response.StatusCode = 500;
                    this.Response.StatusDescription = ServerData.StripControlChars(String.Format("An exception occurred. {0}", ex.Message));
                }
                catch (InvalidOperationException)
                {
                    //  The headers were already sent: the status can no longer change.
                }
            }
            finally
            {
                // Runs after success or failure, so the stream is closed and the subscriber goes
                // inactive after one attempt.
                this.Response.OutputStream.Close();
                this.Response = null;
            }
        }
    }
}
