/*
 * Holds open subscription responses keyed by a fresh GUID per subscriber. NotifyAll copies the
 * current set, writes one message to each response, which closes it, and removes each subscriber
 * from the copy and the main set. As a result each held response carries at most one message. The
 * finalizer sends "shutdown" to any left, and each step is traced through ConnectDiagnostics.
 */
namespace Talmezo.Connect
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net;
    using Talmezo.Tools;

    class SubscriberDictionary
    {
        //  Identifies this dictionary in the process-wide trace.
        internal readonly string DiagnosticId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Reads the field once because the finalizer can set it to null; returns -1 when it is
        /// null or counting throws.
        /// </summary>
        private int DiagnosticCount
        {
            get
            {
                try
                {
                    var current = this.subscribers;
                    return current == null ? -1 : current.Count;
                }
                catch
                {
                    return -1;
                }
            }
        }

        //  Dump a bounded picture of the subscribers instead of writing
        //  once per connection. The scan stops after a fixed number of entries.
        internal void DiagnosticSnapshot()
        {
            if (!ConnectDiagnostics.Enabled)
            {
                return;
            }

            try
            {
                var current = this.subscribers;
                if (current == null)
                {
                    return;
                }

                // inactive counts subscribers whose response was already used; oldestActive is the
                // age in seconds of the oldest one still waiting.
                int inspected = 0;
                int inactive = 0;
                double oldestActive = 0;
                var now = DateTime.UtcNow;

                foreach (var pair in current)
                {
                    // The 10,001st entry stops the scan, leaving inspected at 10001, so scanCapped
                    // reports true.
                    if (++inspected > 10000)
                    {
                        break;
                    }
                    if (pair.Value.IsActive)
                    {
                        oldestActive = Math.Max(oldestActive, (now - pair.Value.DiagnosticCreatedUtc).TotalSeconds);
                    }
                    else
                    {
                        ++inactive;
                    }
                }

                // The count reported is the full dictionary size, not the number inspected.
                ConnectDiagnostics.Record(
                    "subscriber_snapshot",
                    this.DiagnosticId,
                    "",
                    current.Count,
                    oldestActive,
                    "inactiveInspected=" + inactive + ";scanCapped=" + (inspected > 10000));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Becomes null only in the finalizer.
        /// </summary>
        ConcurrentDictionary<String, Subscriber> subscribers;


        /// <summary>
        /// Accepts two forms: "/{id}/subscribe", whose three segments are "/", "{id}/" and
        /// "subscribe", with {id} a key in RunningApplications; or "/subscribe" with at least one
        /// query parameter.
        /// </summary>
        public static bool IsSubscribeRequest(HttpListenerRequest request, ServerData data)
        {
            if(request.Url.Segments.Length == 3)
            {
                //
                //  "/"
                //  "{instance-id}/"
                //  "subscribe" or "subscribe/"
                //
                if(request.Url.Segments[0]              != "/") { return false; }
                if(data.RunningApplications.ContainsKey(request.Url.Segments[1].TrimEnd('/')) == false) { return false; }
                if(                                       (request.Url.Segments[2] != "subscribe") &&
                    (request.Url.Segments[2] != "subscribe/")) { return false; }
            }
            else
            {
                // "/subscribe/" splits into only two segments, so it always lands here.
                if((request.Url.AbsolutePath               != "/subscribe") &&
                   (request.Url.AbsolutePath               != "/subscribe/")) { return false; }
                if(request.QueryString.Count               <= 0) { return false; }
            }
            
            return true;
        }

        /// <summary>
        /// True only for /subscribe or /subscribe/ with an empty or whitespace query.
        /// </summary>
        public static bool IsBadSubscribeRequest(HttpListenerRequest request)
        {
            if ((request.Url.AbsolutePath != "/subscribe") &&
                (request.Url.AbsolutePath != "/subscribe/")) { return false; }
            if (String.IsNullOrWhiteSpace(request.Url.Query) == false) { return false; }

            return true;
        }


        public SubscriberDictionary() :
            base()
        {
            this.subscribers = new ConcurrentDictionary<String, Subscriber>();
            // Registered weakly, so the trace does not prevent this finalizer from running.
            ConnectDiagnostics.Register(this);
            ConnectDiagnostics.Record("dictionary_created", this.DiagnosticId, "", 0, 0, "");
        }

        //  The primary reason this is here is because if we "garbage"
        //  the dictionary, we won't have any more way to tell the clients
        //  that they should shut down.  Hence, we want to do it automatically.
        //
        //  There shouldn't be any other thread contention at this point because
        //  there have (been) no return points from the parent object yet.
        ~SubscriberDictionary()
        {
            // The field is cleared first, so Add stops storing and DiagnosticCount reports -1,
            // while the detached set still receives "shutdown".
            var subscribers = this.subscribers;
            this.subscribers = null;
            this.NotifyAllSubscribers("shutdown", subscribers);
        }

        /// <summary>
        /// Ignored once the finalizer has run; each subscriber gets a new GUID key, and the port is
        /// used only for tracing.
        /// </summary>
        public void Add(IProcessorResponse response, int diagnosticClientPort = 0)
        {
            if (this.subscribers != null)
            {
                var subscriber = new Subscriber(response);
                subscriber.DiagnosticClientPort = diagnosticClientPort;
                this.subscribers.TryAdd(subscriber.SubscriberID, subscriber);
                ConnectDiagnostics.Record("subscribe_added", this.DiagnosticId, subscriber.SubscriberID,
                    this.DiagnosticCount, 0, "clientPort=" + diagnosticClientPort);
            }
        }

        public void NotifyAll(string message)
        {
            // Notifying a copy leaves anyone added during the loop in the main set for a later
            // message.
            var copiedList = new ConcurrentDictionary<String, Subscriber>(this.subscribers);
            this.NotifyAllSubscribers(message, copiedList);
        }

        public void NotifyAll(Notification message)
        {
            var copiedList = new ConcurrentDictionary<String, Subscriber>(this.subscribers);
            ConnectDiagnostics.Record("notification", this.DiagnosticId, "", copiedList.Count, 0, message.Description);
            this.NotifyAllSubscribers(JsonConverter.ToJson(message).ToString(), copiedList);
        }

        /// <summary>
        /// For subscribers A, B and C, each gets the message once and all three leave both sets,
        /// while D, added meanwhile, stays.
        /// </summary>
        private void NotifyAllSubscribers(string message, ConcurrentDictionary<String, Subscriber> currentSubscribers)
        {
            if(currentSubscribers == null)
            {
                return;
            }

            foreach (var pair in currentSubscribers)
            {
                Subscriber subscriber = null;
                ConnectDiagnostics.Record("notify_begin", this.DiagnosticId, pair.Key, currentSubscribers.Count, 0,
                    "clientPort=" + pair.Value.DiagnosticClientPort);
                
                // Notify handles its own write errors; this catch records anything still escaping,
                // such as closing the stream.
                try
                {
                    pair.Value.Notify(message);
                }
                catch (Exception ex)
                {
                    ConnectDiagnostics.Record("notify_failed", this.DiagnosticId, pair.Key, currentSubscribers.Count, 0, ex.GetType().Name);
                }

                ConnectDiagnostics.Record("response_closed", this.DiagnosticId, pair.Key, -1, 0, "");
                // Removing from a ConcurrentDictionary while enumerating it is allowed.
                currentSubscribers.TryRemove(pair.Key, out subscriber);

                //  Removing this subscriber from the current list does not
                //  necessarily mean that it will not be in the main list
                //  all the time.  So, we need to clean up both lists.
                var activeSubscribers = this.subscribers;

                // Re-read each time because the finalizer may have cleared the field; then only
                // the copy is cleaned.
                if(activeSubscribers    != null)
                {
                    activeSubscribers.TryRemove(pair.Key, out subscriber);
                    ConnectDiagnostics.Record("subscriber_removed", this.DiagnosticId, pair.Key, activeSubscribers.Count, 0, "");
                }
            }
        }
    }
}
