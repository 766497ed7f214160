/*
 * Runs SQL Server maintenance over ADO.NET: it checks that a local server is reachable, lists
 * candidate databases and writes full or differential backups to a file. For backups, a
 * SetupConfiguration supplies the connection string and database name, and DatabaseBak fills one
 * of the two T-SQL templates with the escaped name and path. Each method opens its own connection
 * and catches failures, returning false, null, zero or a partial or fallback list instead of
 * throwing; only backup failures are logged.
 */
namespace SYNOZO.Replication.Repository
{
    using SYNOZO.Replication.Configuration;
    using SYNOZO.Replication.Utility;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;

    public class TransferRepository
    {
        /// <summary>
        /// Slot {0} takes the escaped database name and {1} the escaped file path. The full
        /// template switches to simple recovery, shrinks, backs up, then restores full recovery, so
        /// the statement order matters; NOINIT appends to an existing file instead of overwriting
        /// it.
        /// </summary>
        private static readonly string FullBak = "ALTER DATABASE [{0}] SET RECOVERY SIMPLE;DBCC SHRINKDATABASE([{0}]); BACKUP DATABASE [{0}] TO DISK = '{1}' WITH NOINIT , NOUNLOAD , NOSKIP , STATS = 10, NOFORMAT;ALTER DATABASE [{0}] SET RECOVERY FULL;";
        /// <summary>
        /// SQL Server bases a differential backup on the latest full backup of the database, so a
        /// full backup has to exist first.
        /// </summary>
        private static readonly string AdditionBak = "BACKUP DATABASE [{0}] TO DISK = '{1}' WITH  DIFFERENTIAL , NOFORMAT, NOINIT,SKIP, NOREWIND, NOUNLOAD,STATS = 10 ";
        /// <summary>
        /// Probes the local default instance with Windows authentication rather than any configured
        /// connection; any exception yields false.
        /// </summary>
        public static bool Test()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection("Data Source=.;Initial Catalog=master;Integrated Security=True;"))
                {
                    conn.Open();
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Keeps non-system databases whose CheckProduct count is 0 or at least 30, so 12 tables
        /// drops a database while 0 or 45 keeps it. Because CheckProduct gives 0 on failure, an
        /// unreadable database is kept. An error midway returns the names gathered so far.
        /// </summary>
        public static List<string> GetSchema(string connection)
        {
            List<string> names = new List<string>();
            try
            {
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    conn.Open();
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "select name from master.dbo.sysdatabases";
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        object val = reader.GetValue(0);
                        if (val != DBNull.Value)
                        {
                            string name = val.ToString();
                            if (!name.Equals("master", StringComparison.OrdinalIgnoreCase) &&
                                !name.Equals("model", StringComparison.OrdinalIgnoreCase) &&
                                !name.Equals("msdb", StringComparison.OrdinalIgnoreCase) &&
                                !name.Equals("tempdb", StringComparison.OrdinalIgnoreCase) &&
                                !name.Equals("reportserver", StringComparison.OrdinalIgnoreCase))
                            {
                                int num = CheckProduct(name, connection);
                                if (num == 0 || num >= 30)
                                {
                                    names.Add(name);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return names;
        }

        /// <summary>
        /// Counts user tables (xtype 'U') in that database's sysobjects; a failed query or a null
        /// or non-numeric result leaves the count at 0.
        /// </summary>
        private static int CheckProduct(string dbname, string connection)
        {
            int count = 0;
            try
            {
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    conn.Open();
                    SqlCommand command = conn.CreateCommand();
                    command.CommandText = string.Format("select COUNT(1) from [{0}].[dbo].[sysobjects] where xtype='U'", EscapeIdentifier(dbname));
                    object value = command.ExecuteScalar();
                    int.TryParse(value == null ? string.Empty : value.ToString(), out count);
                }
            }
            catch (Exception)
            {
            }

            return count;
        }

        /// <summary>
        /// Returns the file name it was given when the backup succeeded, otherwise null.
        /// </summary>
        public static string AdditionBackup(SetupConfiguration config, string fileName)
        {
            return DatabaseBak(config.CreateConnectionString(), AdditionBak, config.Database, fileName) ? fileName : null;
        }

        /// <summary>
        /// Same contract as AdditionBackup, using the full-backup template.
        /// </summary>
        public static string FullBackup(SetupConfiguration config, string fileName)
        {
            return DatabaseBak(config.CreateConnectionString(), FullBak, config.Database, fileName) ? fileName : null;
        }

        public static List<string> EnumerateDatabase(string connection, string name)
        {
            List<string> dbs = new List<string>();
            try
            {
                string sql = string.Format(CommandRes.EnumerableDB, name);
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    conn.Open();
                    SqlCommand command = conn.CreateCommand();
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("@name", name);
                    SqlDataAdapter sda = new SqlDataAdapter(command);
                    DataTable data = new DataTable();
                    sda.Fill(data);
                    foreach (DataRow row in data.Rows)
                    {
                        object val = row[0];
                        if (val != DBNull.Value && !dbs.Contains(val.ToString()))
                        {
                            dbs.Add(val.ToString());
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // On no rows or any failure the input name itself is returned, so the list always has
            // at least one entry.
            if (dbs.Count == 0)
            {
                dbs.Add(name);
            }

            return dbs;
        }

        /// <summary>
        /// Errors are logged and give false, so callers can tell whether the backup file was written.
        /// </summary>
        private static bool DatabaseBak(string connection, string sql, string database, string filename)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    conn.Open();
                    SqlCommand cmd = conn.CreateCommand();
                    // Escaping keeps a name like a]b valid as [a]]b] and a path like it's.bak
                    // valid as 'it''s.bak' inside the templates.
                    cmd.CommandText = string.Format(sql, EscapeIdentifier(database), EscapeLiteral(filename));
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                LoggerHelper.Error(string.Format("备份数据库[{0}]失败,失败内容:\r\n", database), ex);
                return false;
            }
        }

        /// <summary>
        /// Doubles ] so the value stays inside the brackets around it; null passes through.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value == null ? null : value.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted T-SQL literal; null passes through.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
