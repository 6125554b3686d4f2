/*
 * Runs the example ConnectHost from a copy of its build folder that holds a
 * ConnectDiagnostics.enabled file whose text is the trace folder path. It then holds one
 * subscriber request against the host, sends it an update through standard input and reads the TSV
 * trace the host wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Talmezo.Tests
{
    /// <summary>
    /// The subscriber trace: ConnectAPI reads its switch file once, when first used, so the example host runs as its
    /// own process, from a copy of its folder that holds the switch file.
    /// </summary>
    public class DiagnosticsTests
    {
        [Fact]
        public void SubscriberTraceIsWrittenWhereTheSwitchFileSays()
        {
            using (var test = new TestDatabase())
            {
                string testBin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
                // The host's build folder is found from the test's: five levels up, then
                // examples/ConnectHost/bin, then the configuration folder that holds the test bin
                // (for .../bin/Debug/net48 that is Debug), then net48.
                string hostBin = Path.GetFullPath(Path.Combine(testBin, "..", "..", "..", "..", "..", "examples", "ConnectHost", "bin",
                    Path.GetFileName(Path.GetDirectoryName(testBin)), "net48"));
                string bin = Path.Combine(test.Folder, "bin"), trace = Path.Combine(test.Folder, "trace");
                Directory.CreateDirectory(bin);
                foreach (string file in Directory.GetFiles(hostBin))
                    File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
                File.WriteAllText(Path.Combine(bin, "ConnectDiagnostics.enabled"), trace);

                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                // Port 0 lets the system pick a free port, which is read and released so the host
                // can bind it.
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                string exe = Path.Combine(bin, "ConnectHost.exe"), arguments = $"\"{test.ContentFile}\" {port}";
                // Under Mono the .exe is started through the mono command, with the exe path as
                // its first argument.
                bool mono = Type.GetType("Mono.Runtime") != null;
                var start = new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {arguments}" : arguments)
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                };
                using (Process host = Process.Start(start))
                {
                    // The host prints a line containing "serving" once it listens; reading it
                    // first keeps the subscriber from racing the start.
                    Assert.Contains("serving", host.StandardOutput.ReadLine());
                    Task<string> subscriber = Task.Run(() => new WebClient().DownloadString($"http://localhost:{port}/subscribe?client=1"));
                    Func<string> log = () => Directory.Exists(trace) ? string.Concat(Directory.GetFiles(trace, "connect-*.tsv").Select(f => File.ReadAllText(f))) : "";
                    // Waits up to ten seconds, 100 tries of 100 ms, for the subscription to show
                    // in the trace, so the update below reaches a subscriber the host already
                    // holds.
                    for (int i = 0; i < 100 && !log().Contains("\tsubscribe_added\t"); i++) Thread.Sleep(100); // the trace is written once a second

                    // The host turns this stdin line into a lesson update notification, which
                    // completes the held subscriber; "quit" then ends the process, so the trace is
                    // complete before it is read.
                    host.StandardInput.WriteLine("updated lesson-1");
                    Assert.Contains("lessonupdated", subscriber.Result);
                    host.StandardInput.WriteLine("quit");
                    Assert.True(host.WaitForExit(10000));

                    string written = File.ReadAllText(Directory.GetFiles(trace, "connect-*.tsv").Single());
                    Assert.StartsWith("timestamp\tsequence", written);
                    Assert.Contains("\tsubscribe_added\t", written);
                    Assert.Contains("\tnotification\t", written);
                    Assert.Contains("lessonupdated", written);
                }
            }
        }
    }
}
