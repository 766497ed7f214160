/*
 * Test helper that runs one upload server for the whole test run and lets tests wait for the files
 * it receives. Start creates the ChunkServer on its first call only, and every call rewrites
 * TransferConfiguration so that uploads go to that server. The server's TransferSuccess handler
 * adds each received path to a shared list under its lock and wakes any waiters. WaitFor takes the
 * first matching path out of that list, so each received file satisfies one wait. The remaining
 * members write settings, unpack deflated or zipped uploads, and collect failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Netty.Chunk;
using SYNOZO.Replication.Configuration;
using SYNOZO.Replication.Core;
using SYNOZO.Replication.Utility;

namespace SYNOZO.Replication.Tests
{
    /// <summary>
    /// One ChunkServer on a free local port for the whole run, with BizUI.config pointed at it.
    /// </summary>
    public static class UploadServer
    {
        /// <summary>
        /// Full paths of received files that no WaitFor has claimed yet. The list is also the lock
        /// and monitor shared by Start, the TransferSuccess handler and WaitFor.
        /// </summary>
        private static readonly List<string> received = new List<string>();
        /// <summary>
        /// host:port of the running server; null until the first Start.
        /// </summary>
        private static string host;

        public static string Start()
        {
            // Held so that concurrent first calls cannot start two servers.
            lock (received)
            {
                if (host == null)
                {
                    int port = FreePort();
                    ChunkServer server = new ChunkServer();
                    server.TransferSuccess = (sender, e) =>
                    {
                        lock (received)
                        {
                            // The path is added and waiters are pulsed under the lock WaitFor
                            // waits on, so a waiter wakes only once the path is already in the
                            // list.
                            received.Add(e.Chunk.FileName);
                            Monitor.PulseAll(received);
                        }
                    };
                    server.Start("127.0.0.1", port);
                    host = "127.0.0.1:" + port;
                }
            }
            // Written on every call, outside the lock. A test that pointed Host elsewhere, for
            // example to an empty Host, gets this server back.
            XmlConfigurationMapper.Set(new TransferConfiguration { Interval = "1.00:00:00", Host = host });
            return host;
        }

        /// <summary>A local port that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port. The port is read, then the listener is
            // stopped so the port is free again.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The path of the first received file whose name matches, waiting up to a minute.</summary>
        public static string WaitFor(Func<string, bool> match)
        {
            // One deadline covers all waits, so wakeups for non-matching files do not extend the
            // minute.
            DateTime end = DateTime.Now.AddMinutes(1);
            lock (received)
            {
                while (true)
                {
                    // The match sees only the file name, not its directory.
                    string path = received.FirstOrDefault(p => match(Path.GetFileName(p)));
                    if (path != null)
                    {
                        // Removed so that a later WaitFor for the same name waits for a new
                        // arrival, as when the same file is sent twice.
                        received.Remove(path);
                        return path;
                    }
                    TimeSpan left = end - DateTime.Now;
                    // Monitor.Wait releases the lock while it waits and returns false if the
                    // remaining time passes without a pulse. Either way the method throws.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(received, left))
                    {
                        throw new TimeoutException("nothing received");
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the whole SetupConfiguration with a new object that sets no OptionTime. The
        /// password defaults to pw.
        /// </summary>
        public static void SaveSettings(string version, int authType, string database, string password = "pw")
        {
            XmlConfigurationMapper.Set(new SetupConfiguration
            {
                Company = "c", Mobile = "m", AuthType = authType, Address = "127.0.0.1", UserName = "sa",
                Password = password, Database = database, Version = version, ProcessType = 0
            });
        }

        /// <summary>
        /// Reads a raw deflate stream, the form the uploads under hash names take in these tests.
        /// </summary>
        public static byte[] Inflate(string path)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // Disposing the DeflateStream also closes the file stream it wraps.
                using (DeflateStream input = new DeflateStream(File.OpenRead(path), CompressionMode.Decompress))
                {
                    input.CopyTo(output);
                }
                return output.ToArray();
            }
        }

        /// <summary>Lines of every entry of a received zip, by entry name.</summary>
        public static Dictionary<string, string[]> ReadZip(string path)
        {
            Dictionary<string, string[]> entries = new Dictionary<string, string[]>();
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using (StreamReader reader = new StreamReader(entry.Open()))
                    {
                        // Either line ending splits the text into lines. Empty entries are
                        // dropped, so a trailing newline adds no element.
                        entries[entry.FullName] = reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    }
                }
            }
            return entries;
        }

        /// <summary>The NotifyFail texts that TransferProcessor raises while the job runs on this thread.</summary>
        public static List<string> Failures(Action job)
        {
            List<string> failures = new List<string>();
            // Replaces any earlier NotifyFail handler and leaves this one set after returning. The
            // sender is taken as the message text, or null if it is not a string.
            TransferProcessor.Instance.NotifyFail = (sender, e) =>
            {
                lock (failures)
                {
                    failures.Add(sender as string);
                }
            };
            // The job runs on this thread. The lock guards adds that other threads make while it
            // runs.
            job();
            return failures;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddMinutes(1);
            // Checks the condition, then sleeps 100 ms, until the condition holds or a minute has
            // passed.
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("condition not met");
                }
                Thread.Sleep(100);
            }
        }
    }
}
