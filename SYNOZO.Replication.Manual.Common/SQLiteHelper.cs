/*
 * Opens a SQLite database file, with an optional password, and runs read queries against it.
 * CreateInstance builds the connection string once and keeps it in the only field. ConnValid and
 * Query each open a fresh connection from that string and dispose it before returning, so an
 * instance never holds an open connection between calls. ConnValid is a probe that turns every
 * failure into false. Query lets exceptions reach the caller.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace SYNOZO.Replication.Manual.Common
{
    /// <summary>
    /// SQLite数据库访问
    /// </summary>
    public class SQLiteHelper
    {
        private readonly string connectionString;

        private SQLiteHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// 创建指定数据库文件的访问实例
        /// </summary>
        /// <param name="dbPath">数据库文件</param>
        /// <param name="password">口令(可为空)</param>
        public static SQLiteHelper CreateInstance(string dbPath, string password)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = dbPath;
            // Opening then fails when dbPath does not exist, instead of creating an empty database
            // there, so ConnValid reports a wrong path as false.
            builder.FailIfMissing = true;
            // A null or empty password leaves the Password key unset, so the file is opened
            // without one.
            if (!string.IsNullOrEmpty(password))
            {
                builder.Password = password;
            }
            return new SQLiteHelper(builder.ConnectionString);
        }

        /// <summary>
        /// 数据库文件能否打开并读取
        /// </summary>
        public bool ConnValid()
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        // Reading sqlite_master makes the file's content be parsed. A file that is
                        // not a database, or one given the wrong password, therefore fails on this
                        // query even if Open succeeded.
                        command.CommandText = "select count(1) from sqlite_master";
                        command.ExecuteScalar();
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 查询,结果以指定名称的表返回
        /// </summary>
        public DataSet Query(string sql, string tableName, int timeoutSeconds)
        {
            DataSet dataSet = new DataSet();
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (SQLiteCommand command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    // In seconds, and applied to this one query only.
                    command.CommandTimeout = timeoutSeconds;
                    using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(command))
                    {
                        // The result set lands in dataSet under tableName. A query that returns no
                        // rows still yields that table with its columns.
                        adapter.Fill(dataSet, tableName);
                    }
                }
            }
            return dataSet;
        }
    }
}
