/*
 * Round-trips a folder of SQL scripts through ResourceLoader. Write packs a directory whose
 * subfolders hold .sql files into one resource file. Load reads it back into a dictionary keyed by
 * subfolder, then by script file name without its extension. The test also checks that the script
 * text cannot be read from the packed bytes as UTF-8, and that a non-ASCII file name survives as a
 * key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SYNOZO.Replication.Resource;
using Xunit;

namespace SYNOZO.Replication.Tests
{
    public class ResourceLoaderTests
    {
        [Fact]
        public void WriteThenLoadGivesBackEveryVersionAndScript()
        {
            // A fresh folder under the temp path keeps runs apart. The finally block deletes it,
            // along with the resource file written inside it.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "CY"));
            Directory.CreateDirectory(Path.Combine(dir, "X1"));
            File.WriteAllText(Path.Combine(dir, "CY", "tables.sql"), "select name from sqlite_master");
            File.WriteAllText(Path.Combine(dir, "X1", "tables.sql"), "select name from sysobjects where xtype='U'");
            File.WriteAllText(Path.Combine(dir, "X1", "客户.sql"), "select * from customer");
            string res = Path.Combine(dir, "Command.res");
            try
            {
                ResourceLoader.Write(dir, res);

                Assert.DoesNotContain("sysobjects", Encoding.UTF8.GetString(File.ReadAllBytes(res)));
                Dictionary<string, Dictionary<string, string>> loaded;
                using (FileStream stream = File.OpenRead(res))
                {
                    loaded = ResourceLoader.Load(stream);
                }
                // A SortedSet makes the comparison independent of the order in which the
                // dictionary returns its keys.
                Assert.Equal(new[] { "CY", "X1" }, new SortedSet<string>(loaded.Keys));
                Assert.Single(loaded["CY"]);
                Assert.Equal("select name from sqlite_master", loaded["CY"]["tables"]);
                Assert.Equal(2, loaded["X1"].Count);
                Assert.Equal("select name from sysobjects where xtype='U'", loaded["X1"]["tables"]);
                Assert.Equal("select * from customer", loaded["X1"]["客户"]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
