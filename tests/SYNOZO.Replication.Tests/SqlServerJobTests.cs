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
            // "Shop2024" starts with "Shop" and is merged into the export; "Other" does not, so
            // its table must not appear.
            SqlServerStandIn.CreateDatabase("Shop", "goods", "customer");
            SqlServerStandIn.CreateDatabase("Shop2024", "goods", "orders");
            SqlServerStandIn.CreateDatabase("Other", "secret");
            UploadServer.Start();
            UploadServer.SaveSettings("X1", 1, "Shop", SqlServerStandIn.Password);

            OutputProcessor.Instance.Backup(true);

            // The export arrives as a zip whose name ends with the configured database name.
            string received = UploadServer.WaitFor(name => name.EndsWith("_Shop.zip"));
            Dictionary<string, string[]> zip = UploadServer.ReadZip(received);
            Assert.Equal(new[] { "tables.csv" }, zip.Keys);
            string[] lines = zip["tables.csv"];
            // One header line, then one row per table; "goods" is in both databases yet is listed
            // once. The rows are sorted before comparing, so their order is not tested.
            Assert.Equal("name", lines[0]);
            Assert.Equal(new[] { "customer", "goods", "orders" }, lines.Skip(1).OrderBy(l => l));
        }

        [Fact]
        public void BackupWithoutOptionTimeUploadsAFullBackupAndSavesTheTime()
        {
            SqlServerStandIn.CreateDatabase("Stock", "items", "moves");
            UploadServer.Start();
            UploadServer.SaveSettings("X1", 1, "Stock", SqlServerStandIn.Password);
            string backup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backup");
            // Old .up files are removed first so the folder holds only what this run writes.
            if (Directory.Exists(backup))
            {
                Directory.GetFiles(backup, "*.up").ToList().ForEach(File.Delete);
            }
            string hash = null;
            // The handler gives the hash that names the uploaded file; WaitFor matches only once
            // it is set.
            TransferProcessor.Instance.CompressedFileHashHandler = h => hash = h;

            TransferProcessor.Instance.Backup(true);

            string received = UploadServer.WaitFor(name => hash != null && name == hash + ".full.up");
            string restored = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            // The upload is a deflated copy of the database; restoring it and listing its tables
            // checks the content and not just the name.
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
            // OptionTime is saved after the upload, so it is polled instead of read once.
            UploadServer.WaitUntil(() => !string.IsNullOrEmpty(XmlConfigurationMapper.Get<SetupConfiguration>().OptionTime));
        }

        [Fact]
        public void BackupAfterTheIntervalTakesADifferentialBackup()
        {
            SqlServerStandIn.CreateDatabase("Ledger", "entries");
            UploadServer.Start();
            UploadServer.SaveSettings("X1", 1, "Ledger", SqlServerStandIn.Password);
            SetupConfiguration config = XmlConfigurationMapper.Get<SetupConfiguration>();
            // A fixed past time means the one-day Interval set by UploadServer.Start has elapsed,
            // so a differential (".addition.up") backup is expected.
            config.OptionTime = new DateTime(2026, 1, 15, 10, 0, 0).ToString();
            XmlConfigurationMapper.Set(config);
            string hash = null;
            TransferProcessor.Instance.CompressedFileHashHandler = h => hash = h;

            TransferProcessor.Instance.Backup(false);

            UploadServer.WaitFor(name => hash != null && name == hash + ".addition.up");
        }

        [Fact]
        public void ExportWaitsForTheInterval()
        {
            UploadServer.SaveSettings("X1", 1, "Shop", SqlServerStandIn.Password);
            SetupConfiguration config = XmlConfigurationMapper.Get<SetupConfiguration>();
            // With OptionTime set to now, the one-day Interval has not elapsed: the task must
            // report exactly one failure and still complete.
            config.OptionTime = DateTime.Now.ToString();
            XmlConfigurationMapper.Set(config);
            int failures = 0;
            using (ManualResetEventSlim complete = new ManualResetEventSlim())
            {
                OutputProcessor.Instance.NotifyFail = (sender, e) => Interlocked.Increment(ref failures);
                OutputProcessor.Instance.NotifyComplete = (sender, e) => complete.Set();

                OutputProcessor.Instance.BackupTask(false);

                // Checked without waiting, so BackupTask has to raise NotifyComplete before it
                // returns.
                Assert.True(complete.IsSet);
            }
            Assert.Equal(1, failures);
        }

        [Fact]
        public void GetSchemaKeepsDatabasesWithNoneOrThirtyUserTables()
        {
            SqlServerStandIn.CreateDatabase("ListEmpty");
            SqlServerStandIn.CreateDatabase("ListSmall", "a", "b");
            // Kept: databases with no user tables or with 30; dropped: the one with 2, and
            // "master". A wrong password gives an empty list, not an exception.
            SqlServerStandIn.CreateDatabase("ListBig", Enumerable.Range(0, 30).Select(i => "t" + i).ToArray());

            List<string> names = TransferRepository.GetSchema(SetupConfiguration.CreateConnection(1, "127.0.0.1", SqlServerStandIn.User, SqlServerStandIn.Password));

            Assert.Contains("ListEmpty", names);
            Assert.Contains("ListBig", names);
            Assert.DoesNotContain("ListSmall", names);
            Assert.DoesNotContain("master", names);
            Assert.Empty(TransferRepository.GetSchema(SetupConfiguration.CreateConnection(1, "127.0.0.1", SqlServerStandIn.User, "wrong")));
        }
    }
}
