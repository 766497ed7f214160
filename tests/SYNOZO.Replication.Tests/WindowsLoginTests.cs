/*
 * Runs TransferRepository and TransferProcessor against the TdsServer from SqlServerStandIn. One
 * test connects with a Windows login. Another restores a full backup of a seeded Depot database in
 * local mode, then expects an uploaded zip whose tables.csv lists the tables and no ERPX1 database
 * file left behind. The last test expects exactly one reported failure, naming the path, for a
 * backup file that does not exist.
 */
using System;
using System.IO;
using SYNOZO.Replication.Configuration;
using SYNOZO.Replication.Core;
using SYNOZO.Replication.Repository;
using Xunit;

namespace SYNOZO.Replication.Tests
{
    /// <summary>Needs the Kerberos stand-in around the test run (stubs/kerberos.sh).</summary>
    public class WindowsLoginTests
    {
        [Fact]
        public void TestConnectsToTheLocalServerWithAWindowsLogin()
        {
            SqlServerStandIn.Start();

            Assert.True(TransferRepository.Test());
        }

        [Fact]
        public void LocalModeRestoresExportsDropsAndUploadsABackup()
        {
            SqlServerStandIn.CreateDatabase("Depot", "stores", "staff");
            string bak = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bak");
            // The backup is taken with the SQL login, separately from the upload settings saved
            // next.
            TransferRepository.FullBackup(new SetupConfiguration { AuthType = 1, Address = "127.0.0.1", UserName = SqlServerStandIn.User, Password = SqlServerStandIn.Password, Database = "Depot" }, bak);
            UploadServer.Start();
            UploadServer.SaveSettings("X1", 0, "Depot");

            TransferProcessor.Instance.BeginManualUploadByLocalMode(bak);

            string received = UploadServer.WaitFor(name => name.Contains("_ERPX1") && name.EndsWith(".zip"));
            Assert.Equal(new[] { "name", "stores", "staff" }, UploadServer.ReadZip(received)["tables.csv"]);
            // An empty match shows that the database restored under an ERPX1 name was dropped
            // after the export.
            Assert.Empty(Directory.GetFiles(SqlServerStandIn.Start().DataDir, "ERPX1*.db"));
        }

        [Fact]
        public void LocalModeReportsABackupTheServerCannotRestore()
        {
            SqlServerStandIn.Start();
            UploadServer.SaveSettings("X1", 0, "Depot");
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bak");

            string failure = Assert.Single(UploadServer.Failures(() => TransferProcessor.Instance.ManualUploadByLocalModeTask(missing)));
            Assert.StartsWith("还原数据库文件[" + missing + "]失败", failure);
        }
    }
}
