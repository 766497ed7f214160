/*
 * Tests of the chunked upload path: ChunkClient sending straight to ChunkServer, then the
 * processors' manual, local-mode and ZIP-folder uploads, all against the shared UploadServer. Each
 * test builds its files in the temp folder under random names, so WaitFor can single out that
 * test's upload by name. Failure tests either point Host at a port with no listener or hand over a
 * file that is not a database. They read NotifyFail through UploadServer.Failures or through an
 * event.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Netty.Chunk;
using SYNOZO.Replication.Configuration;
using SYNOZO.Replication.Core;
using SYNOZO.Replication.Utility;
using Xunit;

namespace SYNOZO.Replication.Tests
{
    public class UploadTests
    {
        /// <summary>
        /// Program base directory. ChunkServer keeps partial uploads under upload here, and the
        /// export keeps zips under ZIP.
        /// </summary>
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        [Theory]
        [InlineData(1000)]
        [InlineData(20000)]
        public void ChunkServerReceivesTheFileByteEqual(int size)
        {
            string host = UploadServer.Start();
            byte[] data = new byte[size];
            // Seeding Random with the size gives each case fixed bytes. The 1000-byte case fits in
            // one 4096-byte chunk; the 20000-byte case spans five chunks.
            new Random(size).NextBytes(data);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(file, data);

            // The token names the local file and the host:port, and the server stores the upload
            // under the same file name.
            new ChunkClient().Send(new UserToken(file, host));

            string received = UploadServer.WaitFor(name => name == Path.GetFileName(file));
            Assert.Equal(data, File.ReadAllBytes(received));
        }

        [Fact]
        public void ChunkServerReplacesAnEarlierUploadOfTheSameName()
        {
            string host = UploadServer.Start();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            // A 20000-byte upload is followed by a 1000-byte one under the same name. The second
            // must replace the first whole, not just overwrite its first 1000 bytes.
            File.WriteAllBytes(file, new byte[20000]);
            new ChunkClient().Send(new UserToken(file, host));
            // Consumes the first arrival, so the next WaitFor can only match the second.
            UploadServer.WaitFor(name => name == Path.GetFileName(file));
            byte[] data = new byte[1000];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(file, data);

            new ChunkClient().Send(new UserToken(file, host));

            Assert.Equal(data, File.ReadAllBytes(UploadServer.WaitFor(name => name == Path.GetFileName(file))));
        }

        [Fact]
        public void ChunkServerStopsWithItsAcceptPending()
        {
            ChunkServer server = new ChunkServer();
            // Nothing ever connects, so the server is still waiting to accept a connection when it
            // is stopped.
            server.Start("127.0.0.1", UploadServer.FreePort());

            server.Stop();

            // The aborted accept must not take the process down.
            Thread.Sleep(500);
        }

        [Fact]
        public void ChunkServerResumesFromTheChunkIndexInItsCfg()
        {
            string host = UploadServer.Start();
            // Four full 4096-byte chunks plus 100 bytes, so the last chunk is a short fifth one.
            byte[] data = new byte[4 * 4096 + 100];
            new Random(3).NextBytes(data);
            string name = Guid.NewGuid().ToString("N");
            string file = Path.Combine(Path.GetTempPath(), name + ".bin");
            File.WriteAllBytes(file, data);
            // An earlier transfer got two chunks in (marked 0xAA here) before it broke off.
            byte[] partial = new byte[data.Length];
            // Only the first 2 * 4096 = 8192 bytes get the marker; the rest stays zero, as if
            // never received.
            for (int i = 0; i < 2 * 4096; i++)
            {
                partial[i] = 0xAA;
            }
            Directory.CreateDirectory(Path.Combine(Base, "upload"));
            File.WriteAllBytes(Path.Combine(Base, "upload", name + ".bin"), partial);
            // The .cfg holds the number of chunks already stored, here 2, so the transfer must
            // resume at byte 8192.
            File.WriteAllText(Path.Combine(Base, "upload", name + ".cfg"), "2");

            new ChunkClient().Send(new UserToken(file, host));

            byte[] received = File.ReadAllBytes(UploadServer.WaitFor(n => n == name + ".bin"));
            // The first 8192 bytes still hold 0xAA, which shows they were not sent again, while
            // the rest matches the source.
            Assert.Equal(partial.Take(2 * 4096), received.Take(2 * 4096));
            Assert.Equal(data.Skip(2 * 4096), received.Skip(2 * 4096));
            // A completed transfer deletes its .cfg.
            Assert.False(File.Exists(Path.Combine(Base, "upload", name + ".cfg")));
        }

        [Fact]
        public void ManualUploadSendsTheDeflatedFileUnderItsHash()
        {
            UploadServer.Start();
            UploadServer.SaveSettings("X1", 1, "Shop");
            byte[] data = new byte[30000];
            new Random(7).NextBytes(data);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bak");
            File.WriteAllBytes(file, data);
            string hash = null;
            // ManualUpload is expected to report the hash of the compressed file through this
            // handler.
            TransferProcessor.Instance.CompressedFileHashHandler = h => hash = h;

            TransferProcessor.Instance.ManualUpload(file);

            // The upload arrives as hash plus .full.up and holds the file deflated; inflating it
            // must give back the 30000 original bytes.
            string received = UploadServer.WaitFor(name => name == hash + ".full.up");
            Assert.Equal(data, UploadServer.Inflate(received));
        }

        [Fact]
        public void LocalModeCyExportsTheSqliteFileAndUploadsTheZip()
        {
            UploadServer.Start();
            // Version CY with authentication type 0, for the local-mode upload of a SQLite file.
            UploadServer.SaveSettings("CY", 0, "Shop");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                // The third table's name contains a double quote and a space, to exercise CSV
                // quoting.
                new SQLiteCommand("create table goods(id int); create table customer(name text); create table [5\" pipes](id int);", conn).ExecuteNonQuery();
            }

            TransferProcessor.Instance.BeginManualUploadByLocalMode(file);

            // The zip name is expected to contain _ERPCY and end in .zip.
            string received = UploadServer.WaitFor(name => name.Contains("_ERPCY") && name.EndsWith(".zip"));
            // Tables appear in creation order. The odd name is enclosed in double quotes, and its
            // inner quote is doubled.
            Assert.Equal(new[] { "name", "goods", "customer", "\"5\"\" pipes\"" }, UploadServer.ReadZip(received)["tables.csv"]);
        }

        [Fact]
        public void LocalModeCyRefusesAFileThatIsNoSqliteDatabase()
        {
            UploadServer.SaveSettings("CY", 0, "Shop");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            // Plain text has no SQLite header, so the file cannot be read as a database.
            File.WriteAllText(file, "no database here, just text that fills the first page of the file");

            // The task runs on this thread and must raise NotifyFail exactly once, with the
            // database connection failure message.
            Assert.Equal(new[] { "SQLite数据库连接失败，请检查数据库文件是否可供连接！" }, UploadServer.Failures(() => TransferProcessor.Instance.ManualUploadByLocalModeTask(file)));
        }

        [Fact]
        public void SendUploadsTheZipsLeftInZipFolderAndRemovesThem()
        {
            UploadServer.Start();
            UploadServer.SaveSettings("X1", 1, "Shop");
            Directory.CreateDirectory(Path.Combine(Base, "ZIP"));
            string zip = Path.Combine(Base, "ZIP", Guid.NewGuid().ToString("N") + "_Shop.zip");
            // A 5000-byte zip named with the _Shop suffix, placed in ZIP the way an export leaves
            // it.
            File.WriteAllBytes(zip, new byte[5000]);

            // No host yet: the zip waits for a later send.
            XmlConfigurationMapper.Set(new TransferConfiguration { Interval = "1.00:00:00", Host = string.Empty });
            OutputProcessor.Instance.XcUpload();
            // Start points Host at the server again, so the next XcUpload can send.
            UploadServer.Start();

            OutputProcessor.Instance.XcUpload();

            UploadServer.WaitFor(name => name == Path.GetFileName(zip));
            // Deletion may follow the server's receipt, so it is polled for rather than checked
            // once.
            UploadServer.WaitUntil(() => !File.Exists(zip));
        }

        [Fact]
        public void SendKeepsTheZipWhenTheServerRefusesTheConnection()
        {
            UploadServer.SaveSettings("X1", 1, "Shop");
            // Host is a port with no listener, so the connection is refused.
            XmlConfigurationMapper.Set(new TransferConfiguration { Interval = "1.00:00:00", Host = "127.0.0.1:" + UploadServer.FreePort() });
            Directory.CreateDirectory(Path.Combine(Base, "ZIP"));
            string zip = Path.Combine(Base, "ZIP", Guid.NewGuid().ToString("N") + "_Shop.zip");
            File.WriteAllBytes(zip, new byte[5000]);
            using (ManualResetEventSlim failed = new ManualResetEventSlim())
            {
                OutputProcessor.Instance.NotifyFail = (sender, e) => failed.Set();
                OutputProcessor.Instance.NotifyComplete = null;

                // Sends just this zip, which is named in the second argument.
                OutputProcessor.Instance.XcUpload(null, new[] { zip });

                // NotifyFail must fire within a minute.
                Assert.True(failed.Wait(TimeSpan.FromMinutes(1)));
                // Gives the upload time to finish its failure handling, so a deletion made after
                // the failure would show in the check below.
                Thread.Sleep(500);
                // Cleared so this handler, whose event is disposed when the block ends, does not
                // run in later tests.
                OutputProcessor.Instance.NotifyFail = null;
            }
            // A refused connection must leave the zip in place for a later send.
            Assert.True(File.Exists(zip));
            File.Delete(zip);
        }
    }
}
