/*
 * Checks that the LoggerHelper in Utility and the one in Update both write to logs/test.log,
 * matching their lines by a fresh GUID mark. Also checks that AppHelper.CheckMutex grants a
 * uniquely named mutex only to its first caller.
 */
using System;
using System.IO;
using SYNOZO.Replication.Utility;
using Xunit;

namespace SYNOZO.Replication.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void BothLoggerHelpersWriteToTheAppenderOfTheAppConfig()
        {
            string mark = Guid.NewGuid().ToString("N");

            LoggerHelper.Warn("utility " + mark);
            SYNOZO.Replication.Update.LoggerHelper.Error("update " + mark);

            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "test.log");
            // FileShare.ReadWrite lets the read succeed while the logger still has the file open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string text = reader.ReadToEnd();
                Assert.Contains("WARN utility " + mark, text);
                Assert.Contains("ERROR update " + mark, text);
            }
        }

        [Fact]
        public void CheckMutexLetsOneHolderIn()
        {
            string name = "SYNOZO.Replication.Tests." + Guid.NewGuid().ToString("N");

            Assert.True(AppHelper.CheckMutex(name));
            Assert.False(AppHelper.CheckMutex(name));
        }
    }
}
