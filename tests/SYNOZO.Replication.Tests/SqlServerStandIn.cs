/*
 * Runs one TdsServer for the whole test run and seeds databases in it. Start creates the server
 * lazily under a lock, so concurrent first calls still get a single instance listening on port
 * 1433, with its data in a new temp folder. CreateDatabase calls Start first, then writes straight
 * into that database's SQLite file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Stubs.SqlServer;

namespace SYNOZO.Replication.Tests
{
    /// <summary>The SQL Server stand-in on 127.0.0.1:1433 (user sa, password secret), once for the whole run.</summary>
    public static class SqlServerStandIn
    {
        public const string User = "sa";
        public const string Password = "secret";
        private static TdsServer server;

        public static TdsServer Start()
        {
            lock (typeof(SqlServerStandIn))
            {
                if (server == null)
                {
                    server = new TdsServer(Path.Combine(Path.GetTempPath(), "sqldata-" + Guid.NewGuid().ToString("N")), User, Password);
                    server.Start(1433);
                }
                return server;
            }
        }

        public static void CreateDatabase(string name, params string[] tables)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Start().DatabaseFile(name)))
            {
                conn.Open();
                foreach (string table in tables)
                {
                    // Each table gets an id column and a name column with one row. The brackets
                    // let a table name contain spaces.
                    new SQLiteCommand(string.Format("create table [{0}](id int, name text); insert into [{0}] values (1, 'x');", table), conn).ExecuteNonQuery();
                }
            }
        }
    }
}
