/*
 * Tests how Subscriber and SubscriberDictionary handle a failed connection, using a fake
 * IProcessorResponse and a stream whose Write always throws IOException. With HeadersSent set, the
 * fake response refuses status changes. With no stream, it throws when its output stream is read,
 * as a closed response would. The tests check that failures end or drop the subscriber and, before
 * headers, put the exception message in StatusDescription.
 */
using System;
using System.IO;
using System.Text;
using Talmezo.Connect;
using Xunit;

namespace Talmezo.Tests
{
    /// <summary>
    /// Subscribers whose connection failed: a response whose headers are sent, or that is already closed.
    /// </summary>
    public class SubscriberTests
    {
        private class Response : IProcessorResponse
        {
            public Stream Stream; // null once the response is closed
            public bool HeadersSent;
            public int Opened;
            public string ContentType { get; set; }
            public long ContentLength64 { get; set; }
            /// <summary>
            /// Counts each read so a test can tell whether a subscriber touched this response
            /// again; a null Stream makes the read throw ObjectDisposedException.
            /// </summary>
            public Stream OutputStream { get { Opened++; if (Stream == null) throw new ObjectDisposedException("response"); return Stream; } }
            public int StatusCode { get { return 200; } set { if (HeadersSent) throw new InvalidOperationException("headers sent"); } }
            public string StatusDescription { get; set; }
        }

        private class DroppedStream : MemoryStream
        {
            public override void Write(byte[] buffer, int offset, int count) { throw new IOException("соединение разорвано"); }
        }

        [Fact]
        public void AFailedWriteAfterTheHeadersEndsTheSubscriberQuietly()
        {
            var stream = new DroppedStream();
            var subscriber = new Subscriber(new Response { Stream = stream, HeadersSent = true });
            subscriber.Notify("lessonupdated");
            Assert.False(subscriber.IsActive);
            // CanRead is false only after the stream is disposed, so this shows the subscriber
            // closed it.
            Assert.False(stream.CanRead);
        }

        [Fact]
        public void AFailedWriteBeforeTheHeadersReportsItsMessage()
        {
            var response = new Response { Stream = new DroppedStream() };
            new Subscriber(response).Notify("lessonupdated");
            Assert.Equal("An exception occurred. соединение разорвано", response.StatusDescription);
            // The tab survives while CR and LF are removed.
            Assert.Equal("соединение\tразорвано", HttpListenerProcessorResponse.StripControlChars("соединение\t\r\nразорвано"));
        }

        [Fact]
        public void AFailedSubscriberIsDroppedAndTheOthersAreStillNotified()
        {
            var subscribers = new SubscriberDictionary();
            var closed = new Response();
            var good = new Response { Stream = new MemoryStream() };
            subscribers.Add(closed);
            subscribers.Add(good);

            subscribers.NotifyAll("first");
            Assert.Equal("first", Encoding.UTF8.GetString(((MemoryStream)good.Stream).ToArray()));

            int opened = closed.Opened;
            subscribers.NotifyAll("second");
            // An unchanged count shows the closed subscriber was dropped after its first failure
            // rather than tried again.
            Assert.Equal(opened, closed.Opened);
        }
    }
}
