using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Talmezo.Connect;
using Xunit;

namespace Talmezo.Tests
{
    /// <summary>
    /// The subscriber trace: ConnectAPI reads its switch file once, when first used, so the server runs in an
    /// application domain of its own, over a copy of the test's folder that holds the switch file.
    /// </summary>
    public class DiagnosticsTests
    {
        public class ServerRun : MarshalByRefObject
        {
            public string SubscribeAndNotify()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                var server = new ConnectServer();
                server.StartServer(port);
                Task<string> subscriber = ServerTests.Subscribe(server, "/subscribe?client=1");
                server.LessonUpdated("lesson-1");
                string notification = subscriber.Result;
                server.StopServer();
                Thread.Sleep(2500); // the trace is written once a second
                return notification;
            }
        }

        [Fact]
        public void SubscriberTraceIsWrittenWhereTheSwitchFileSays()
        {
            string folder = Path.Combine(Path.GetTempPath(), "diagnostics-" + Guid.NewGuid().ToString("N"));
            string bin = Path.Combine(folder, "bin"), trace = Path.Combine(folder, "trace");
            Directory.CreateDirectory(bin);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(bin, "ConnectDiagnostics.enabled"), trace);

            AppDomain domain = AppDomain.CreateDomain("diagnostics", null, new AppDomainSetup { ApplicationBase = bin });
            try
            {
                var run = (ServerRun)domain.CreateInstanceAndUnwrap(typeof(ServerRun).Assembly.FullName, typeof(ServerRun).FullName);
                Assert.Contains("lessonupdated", run.SubscribeAndNotify());

                string log = File.ReadAllText(Directory.GetFiles(trace, "connect-*.tsv").Single());
                Assert.StartsWith("timestamp\tsequence", log);
                Assert.Contains("\tsubscribe_added\t", log);
                Assert.Contains("\tnotification\t", log);
                Assert.Contains("lessonupdated", log);
            }
            finally
            {
                AppDomain.Unload(domain);
                try { Directory.Delete(folder, true); } catch { }
            }
        }
    }
}
