using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Stubs.WebServer;
using SYNOZO.Replication.Core;
using Xunit;

namespace SYNOZO.Replication.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void UpgradeFetchesThePackageIntoUpdateAndFailsWithNoServer()
        {
            Uri serverUrl = new Uri(ConfigurationManager.AppSettings["serverurl"]);
            string update = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update");
            // Clearing the update folder first stops files left by an earlier run from satisfying
            // the asserts below.
            if (Directory.Exists(update))
            {
                Directory.Delete(update, true);
            }

            Assert.False(Upgrade().Item1);

            string package = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(package, "lib"));
            File.WriteAllText(Path.Combine(package, "Repupd.exe"), "updater");
            File.WriteAllText(Path.Combine(package, "lib", "tool.dll"), "library");
            new WebServer(serverUrl.Port, package, "2.0.0.0").Start();

            Tuple<bool, string> result = Upgrade();
            Assert.Equal(Tuple.Create(true, string.Empty), result);
            Assert.Equal("updater", File.ReadAllText(Path.Combine(update, "Repupd.exe")));
            Assert.Equal("library", File.ReadAllText(Path.Combine(update, "lib", "tool.dll")));
        }

        /// <summary>
        /// Replaces the singleton's completion handler, starts the async upgrade and blocks for up
        /// to one minute waiting for the callback. The result is assigned before the event is set,
        /// so it is visible once Wait returns.
        /// </summary>
        private static Tuple<bool, string> Upgrade()
        {
            Tuple<bool, string> result = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                UpdateProcessor.Instance.UpgradeCompleteHandler = (success, msg) =>
                {
                    result = Tuple.Create(success, msg);
                    done.Set();
                };
                UpdateProcessor.Instance.UpgradeUpdateToolAsync();
                Assert.True(done.Wait(TimeSpan.FromMinutes(1)));
            }
            return result;
        }
    }
}
