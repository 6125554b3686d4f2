/*
 * Opt-in trace logger that writes tab-separated lines to one file per session. The static
 * constructor turns it on only when a switch file beside the assembly holds a rooted directory and
 * the existing connect-*.tsv files there total under 250 MB. Record formats a line and queues it
 * from any thread, with at most 4096 lines pending. A one-second timer runs Drain, which appends
 * queued lines to the file. Every tenth drain it also snapshots the registered
 * SubscriberDictionary instances and adds a heartbeat line. Logging stops for good once the file
 * would pass 50 MB.
 */
namespace Talmezo.Connect
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    internal static class ConnectDiagnostics
    {
        /// <summary>
        /// Lines waiting to be written; Record fills it from any thread and only Drain, holding
        /// writerGate, empties it.
        /// </summary>
        private static readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
        /// <summary>
        /// Weak references, so registration does not keep a dictionary alive and its finalizer can
        /// still run; the list is guarded by locking on itself.
        /// </summary>
        private static readonly List<WeakReference> dictionaries = new List<WeakReference>();
        /// <summary>
        /// Lets only one Drain write at a time; overlapping timer callbacks and the ProcessExit
        /// drain use TryEnter, so a busy drain makes them skip rather than wait.
        /// </summary>
        private static readonly object writerGate = new object();
        /// <summary>
        /// Lines reserved or queued but not yet dequeued; Record reserves a slot here before it
        /// enqueues.
        /// </summary>
        private static int queued;
        /// <summary>
        /// Rejected lines and registrations since the last heartbeat, which reads it and resets it
        /// to zero.
        /// </summary>
        private static int dropped;
        private static int ticks;
        private static long sequence;
        /// <summary>
        /// Header bytes plus every appended batch, checked against the 50 MB cap.
        /// </summary>
        private static long bytesWritten;
        private static bool enabled;
        private static string file;
        private static int processId;
        private static Timer timer;

        internal static bool Enabled
        {
            get { return enabled; }
        }

        /// <summary>
        /// Returns the remote port for tagging; 0 when logging is off, the endpoint is null or
        /// reading it throws.
        /// </summary>
        internal static int ClientPort(System.Net.HttpListenerRequest request)
        {
            if (!enabled)
            {
                return 0;
            }

            try
            {
                return request.RemoteEndPoint == null ? 0 : request.RemoteEndPoint.Port;
            }
            catch
            {
                return 0;
            }
        }

        static ConnectDiagnostics()
        {
            try
            {
                var assemblyLocation = typeof(ConnectDiagnostics).Assembly.Location;
                var switchFile = Path.Combine(Path.GetDirectoryName(assemblyLocation), "ConnectDiagnostics.enabled");
                if (!File.Exists(switchFile))
                {
                    return;
                }

                // An empty or relative path leaves logging off.
                var directory = File.ReadAllText(switchFile).Trim();
                if (!Path.IsPathRooted(directory))
                {
                    return;
                }

                Directory.CreateDirectory(directory);
                long directoryBytes = 0;
                foreach (var existingFile in Directory.GetFiles(directory, "connect-*.tsv"))
                {
                    directoryBytes += new FileInfo(existingFile).Length;
                }
                // 250 MB is 262,144,000 bytes; at or above that, no new session file is started.
                if (directoryBytes >= 250L * 1024 * 1024)
                {
                    return;
                }

                using (var process = Process.GetCurrentProcess())
                {
                    processId = process.Id;
                }

                // The UTC timestamp, process id and 8 hex digits of a new GUID keep two sessions
                // from sharing a file, even within the same second.
                file = Path.Combine(
                    directory,
                    "connect-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                    + "-" + processId
                    + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tsv");

                const string header = "timestamp\tsequence\tpid\tthread\tevent\tdictionary\tsubscriber\tcount\toldestSeconds\tdetail\r\n";
                // UTF8Encoding(false) writes no byte-order mark, so the file begins with the
                // header row.
                File.WriteAllText(file, header, new UTF8Encoding(false));
                bytesWritten = Encoding.UTF8.GetByteCount(header);
                // Set before the first Record, which would otherwise ignore the session_start
                // line.
                enabled = true;

                string assemblyHash;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(assemblyLocation))
                {
                    assemblyHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                }
                Record("session_start", "", "", -1, 0, "sha256=" + assemblyHash + ";mvid=" + typeof(ConnectDiagnostics).Module.ModuleVersionId);

                // First tick after 1000 ms, then every 1000 ms; at process exit one more line is
                // recorded and drained.
                timer = new Timer(Drain, null, 1000, 1000);
                AppDomain.CurrentDomain.ProcessExit += delegate
                {
                    Record("process_exit", "", "", -1, 0, "");
                    Drain(null);
                };
            }
            catch
            {
                // Any failure, even after the header was written, leaves every other member a
                // no-op.
                enabled = false;
            }
        }

        /// <summary>
        /// Prunes dead references on each call and keeps at most 1024 live ones; further
        /// dictionaries are only counted as dropped.
        /// </summary>
        internal static void Register(SubscriberDictionary dictionary)
        {
            if (!enabled)
            {
                return;
            }

            try
            {
                lock (dictionaries)
                {
                    dictionaries.RemoveAll(w => !w.IsAlive);
                    if (dictionaries.Count < 1024)
                    {
                        dictionaries.Add(new WeakReference(dictionary));
                    }
                    else
                    {
                        Interlocked.Increment(ref dropped);
                    }
                }
            }
            catch
            {
            }
        }

        internal static void Record(
            string kind,
            string dictionary,
            string subscriber,
            int count,
            double oldest,
            string detail)
        {
            if (!enabled)
            {
                return;
            }

            try
            {
                // The slot is reserved before the line is built; the 4097th pending call sees
                // 4097, undoes its reservation and counts a drop.
                if (Interlocked.Increment(ref queued) > 4096)
                {
                    Interlocked.Decrement(ref queued);
                    Interlocked.Increment(ref dropped);
                    return;
                }

                // Columns follow the header order; the sequence number orders lines whose
                // timestamps tie, and oldest prints as, say, 12.500 for 12.5.
                var line = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture)
                    + "\t" + Interlocked.Increment(ref sequence)
                    + "\t" + processId
                    + "\t" + Thread.CurrentThread.ManagedThreadId
                    + "\t" + Clean(kind)
                    + "\t" + Clean(dictionary)
                    + "\t" + Clean(subscriber)
                    + "\t" + count
                    + "\t" + oldest.ToString("F3", CultureInfo.InvariantCulture)
                    + "\t" + Clean(detail);
                queue.Enqueue(line);
            }
            catch
            {
                // Releases the reservation when building the line fails.
                Interlocked.Decrement(ref queued);
            }
        }

        /// <summary>
        /// Tabs and line breaks become spaces so each record stays one row with ten columns; text
        /// is cut to 256 characters.
        /// </summary>
        private static string Clean(string value)
        {
            if (value == null)
            {
                return "";
            }

            value = value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            return value.Length > 256 ? value.Substring(0, 256) : value;
        }

        private static void Drain(object ignored)
        {
            if (!enabled || !Monitor.TryEnter(writerGate))
            {
                return;
            }

            try
            {
                // With the one-second timer this is roughly every ten seconds.
                if (++ticks % 10 == 0)
                {
                    WeakReference[] live;
                    lock (dictionaries)
                    {
                        dictionaries.RemoveAll(w => !w.IsAlive);
                        // Copied under the lock so that lock is not held while each dictionary
                        // takes its snapshot.
                        live = dictionaries.ToArray();
                    }
                    foreach (var reference in live)
                    {
                        var subscribers = reference.Target as SubscriberDictionary;
                        if (subscribers != null)
                        {
                            subscribers.DiagnosticSnapshot();
                        }
                    }
                    using (var process = Process.GetCurrentProcess())
                    {
                        // Count is the number of live dictionaries; these lines are queued and
                        // written by this same drain.
                        Record(
                            "heartbeat",
                            "",
                            "",
                            live.Length,
                            0,
                            "handles=" + process.HandleCount
                            + ";privateBytes=" + process.PrivateMemorySize64
                            + ";workingSet=" + process.WorkingSet64
                            + ";dropped=" + Interlocked.Exchange(ref dropped, 0));
                    }
                }

                var builder = new StringBuilder();
                string line;
                // At most 4096 lines per drain, matching the queue cap; each dequeue releases one
                // reservation.
                for (int i = 0; i < 4096 && queue.TryDequeue(out line); i++)
                {
                    Interlocked.Decrement(ref queued);
                    builder.AppendLine(line);
                }
                if (builder.Length == 0)
                {
                    return;
                }

                var bytes = Encoding.UTF8.GetBytes(builder.ToString());
                // 50 MB is 52,428,800 bytes; a batch that would cross it is replaced by a single
                // limit line, and logging and the timer stop.
                if (bytesWritten + bytes.Length > 50L * 1024 * 1024)
                {
                    bytes = Encoding.UTF8.GetBytes(
                        DateTimeOffset.Now.ToString("o")
                        + "\t0\t" + processId + "\t0\tlog_limit_reached\t\t\t0\t0\t50MB limit; logging stopped\r\n");
                    enabled = false;
                    if (timer != null)
                    {
                        timer.Dispose();
                    }
                }

                // Opened per batch with FileShare.ReadWrite so the log can be read while the
                // process runs; Flush(true) pushes it to disk.
                using (var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // If the write throws, this is skipped and that batch is lost silently.
                bytesWritten += bytes.Length;
            }
            catch
            {
            }
            finally
            {
                Monitor.Exit(writerGate);
            }
        }
    }
}
