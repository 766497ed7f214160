/*
 * Integration tests for the SQL Server backup and export jobs. They run against databases built
 * through SqlServerStandIn and, where an upload is checked, against the shared UploadServer. Each
 * test writes its settings through UploadServer.SaveSettings and XmlConfigurationMapper, then
 * drives OutputProcessor, TransferProcessor or TransferRepository. It then checks what reaches the
 * server, what is left on disk, or which NotifyFail and NotifyComplete handlers fire. The
 * configuration and the processor instances are shared between tests, so each test sets the
 * settings and handlers it checks before running its job.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using SYNOZO.Replication.Configuration;
using SYNOZO.Replication.Core;
using SYNOZO.Replication.Repository;
using SYNOZO.Replication.Utility;
using Xunit;

namespace SYNOZO.Replication.Tests
{
    public class SqlServerJobTests
    {
        [Fact]
        public void ExportMergesTheDatabasesNamedLikeTheConfiguredOne()
        {
            // Shop2024 begins with Shop, so it is expected to be merged into the Shop export.
            // Other does not, so its table secret must not appear.
            SqlServerStandIn.CreateDatabase("Shop", "goods", "customer");
            SqlServerStandIn.CreateDatabase("Shop2024", "goods", "orders");
            SqlServerStandIn.CreateDatabase("Other", "secret");
            UploadServer.Start();
            UploadServer.SaveSettings("X1", 1, "Shop", SqlServerStandIn.Password);

            OutputProcessor.Instance.Backup(true);

            // The export zip is expected at the server with a name ending in _Shop.zip.
            string received = UploadServer.WaitFor(name => name.EndsWith("_Shop.zip"));
            Dictionary<string, string[]> zip = UploadServer.ReadZip(received);
            // The zip holds one entry, tables.csv: a header line name, then one line per table.
            Assert.Equal(new[] { "tables.csv" }, zip.Keys);
            string[] lines = zip["tables.csv"];
            Assert.Equal("name", lines[0]);
            // The tables of Shop and Shop2024 form one list, with goods listed once although both
            // databases have it. The line order is not fixed, hence the sort.
            Assert.Equal(new[] { "customer", "goods", "orders" }, lines.Skip(1).OrderBy(l => l));

            // A database named like a folder of the program's path (tests/SYNOZO.Replication.Tests/...).
            SqlServerStandIn.CreateDatabase("Tests", "runs");
            UploadServer.SaveSettings("X1", 1, "Tests", SqlServerStandIn.Password);

            OutputProcessor.Instance.Backup(true);

            // The file must hold only the header and runs. The configured name is matched against
            // database names, not against the folders of the program's path.
            Assert.Equal(new[] { "name", "runs" }, UploadServer.ReadZip(UploadServer.WaitFor(name => name.EndsWith("_Tests.zip")))["tables.csv"]);
        }

        [Fact]
        public void ExportRunsOneBackupAtATime()
        {
            // Twice2 begins with Twice, so each run reads two databases.
            SqlServerStandIn.CreateDatabase("Twice", "a", "b", "c");
            SqlServerStandIn.CreateDatabase("Twice2", "d", "e", "f");
            UploadServer.SaveSettings("X1", 1, "Twice", SqlServerStandIn.Password);
            // With no host the zips stay in ZIP/.
            XmlConfigurationMapper.Set(new TransferConfiguration { Interval = "1.00:00:00", Host = string.Empty });
            int failures = 0;
            // Counted with Interlocked because NotifyFail may fire from both threads at once.
            OutputProcessor.Instance.NotifyFail = (sender, e) => Interlocked.Increment(ref failures);
            // Cleared so that a handler left by an earlier test does not run.
            OutputProcessor.Instance.NotifyComplete = null;

            // BackupTask runs on a second thread, with true as its start argument, while the test
            // thread runs it directly, so the two runs overlap.
            Thread first = new Thread(OutputProcessor.Instance.BackupTask);
            first.Start(true);
            OutputProcessor.Instance.BackupTask(true);
            first.Join();

            // The overlapping runs must report no failure at all.
            Assert.Equal(0, failures);
            // Removes the zips both runs left in ZIP, so they do not stay behind in the shared
            // folder.
            Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZIP"), "*_Twice.zip").ToList().ForEach(File.Delete);
        }

        [Fact]
        public void BackupWithoutOptionTimeUploadsAFullBackupAndSavesTheTime()
        {
            SqlServerStandIn.CreateDatabase("Stock", "items", "moves");
            UploadServer.Start();
            UploadServer.SaveSettings("X1", 1, "Stock", SqlServerStandIn.Password);
            // The backup folder is emptied first, so the later check for leftover .full files sees
            // only this run.
            string backup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backup");
            if (Directory.Exists(backup))
            {
                Directory.GetFiles(backup).ToList().ForEach(File.Delete);
            }
            string hash = null;
            // The handler receives the hash of the compressed backup, and that hash names the
            // uploaded file.
            TransferProcessor.Instance.CompressedFileHashHandler = h => hash = h;

            // No OptionTime is saved, so this backup is expected to be a full one.
            TransferProcessor.Instance.Backup(true);

            // The null check stops the predicate from matching a file named just .full.up before
            // the handler has set hash.
            string received = UploadServer.WaitFor(name => hash != null && name == hash + ".full.up");
            string restored = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            // The upload is a deflate stream of a SQLite file. Inflating it and opening the result
            // must show Stock's tables items and moves.
            File.WriteAllBytes(restored, UploadServer.Inflate(received));
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + restored))
            {
                conn.Open();
                SQLiteDataReader reader = new SQLiteCommand("select name from sqlite_master where type='table' order by name", conn).ExecuteReader();
                List<string> tables = new List<string>();
                while (reader.Read())
                {
                    tables.Add(reader.GetString(0));
                }
                Assert.Equal(new[] { "items", "moves" }, tables);
            }
            // Saving the backup time may come after the upload is received, so the test polls for
            // it instead of reading it once.
            UploadServer.WaitUntil(() => !string.IsNullOrEmpty(XmlConfigurationMapper.Get<SetupConfiguration>().OptionTime));
            // No .full file may remain in backup once the upload is done.
            Assert.Empty(Directory.GetFiles(backup, "*.full"));

            // A backup that fails gives no file name.
            Assert.Null(TransferRepository.FullBackup(new SetupConfiguration { AuthType = 1, Address = "127.0.0.1", UserName = SqlServerStandIn.User, Password = "wrong", Database = "Stock" }, Path.Combine(backup, "failed.full")));
        }

        [Fact]
        public void BackupAfterTheIntervalTakesADifferentialBackup()
        {
            SqlServerStandIn.CreateDatabase("Ledger", "entries");
            UploadServer.Start();
            UploadServer.SaveSettings("X1", 1, "Ledger", SqlServerStandIn.Password);
            SetupConfiguration config = XmlConfigurationMapper.Get<SetupConfiguration>();
            // A saved OptionTime in the past marks an earlier full backup, so Backup(false) is
            // expected to take a differential one.
            config.OptionTime = new DateTime(2026, 1, 15, 10, 0, 0).ToString();
            XmlConfigurationMapper.Set(config);
            string hash = null;
            TransferProcessor.Instance.CompressedFileHashHandler = h => hash = h;

            TransferProcessor.Instance.Backup(false);

            // A differential backup arrives as hash plus .addition.up.
            UploadServer.WaitFor(name => hash != null && name == hash + ".addition.up");
        }

        [Fact]
        public void ExportWaitsForTheInterval()
        {
            UploadServer.SaveSettings("X1", 1, "Shop", SqlServerStandIn.Password);
            SetupConfiguration config = XmlConfigurationMapper.Get<SetupConfiguration>();
            // An OptionTime of now means the interval since the last backup has not passed.
            config.OptionTime = DateTime.Now.ToString();
            XmlConfigurationMapper.Set(config);
            int failures = 0;
            using (ManualResetEventSlim complete = new ManualResetEventSlim())
            {
                OutputProcessor.Instance.NotifyFail = (sender, e) => Interlocked.Increment(ref failures);
                OutputProcessor.Instance.NotifyComplete = (sender, e) => complete.Set();

                // BackupTask runs on this thread. Before it returns, it must raise NotifyComplete
                // and raise NotifyFail exactly once.
                OutputProcessor.Instance.BackupTask(false);

                Assert.True(complete.IsSet);
            }
            Assert.Equal(1, failures);
        }

        [Fact]
        public void GetSchemaKeepsDatabasesWithNoneOrThirtyUserTables()
        {
            SqlServerStandIn.CreateDatabase("ListEmpty");
            SqlServerStandIn.CreateDatabase("ListSmall", "a", "b");
            // ListEmpty has no user tables, ListSmall has two and ListBig has thirty. Only
            // ListEmpty and ListBig are expected back.
            SqlServerStandIn.CreateDatabase("ListBig", Enumerable.Range(0, 30).Select(i => "t" + i).ToArray());

            List<string> names = TransferRepository.GetSchema(SetupConfiguration.CreateConnection(1, "127.0.0.1", SqlServerStandIn.User, SqlServerStandIn.Password));

            Assert.Contains("ListEmpty", names);
            Assert.Contains("ListBig", names);
            Assert.DoesNotContain("ListSmall", names);
            // The system database master is left out.
            Assert.DoesNotContain("master", names);
            // A failed login yields an empty list rather than an exception.
            Assert.Empty(TransferRepository.GetSchema(SetupConfiguration.CreateConnection(1, "127.0.0.1", SqlServerStandIn.User, "wrong")));
        }
    }
}
