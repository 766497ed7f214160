/*
 * Turns database backups into compressed files and hands each one to a chunked socket client for
 * upload. A shared worklist, locked on itself, holds the paths being sent so the same file is not
 * started twice, and OnSendComplete takes each path out again and deletes the file. The scheduled
 * path (Backup, then BackupTask) first resends any .up files left in the backup workspace.
 * Otherwise it takes a full or incremental backup through TransferRepository, deflates it to a
 * hash-named .up file and uploads that. The manual paths either compress a copied backup directly,
 * or restore a SQL Server backup (or open a SQLite file for version CY), export each configured
 * query to CSV, zip the CSVs under a hash-prefixed name and upload the zip. Results reach the
 * caller only through the delegate properties, and most failure branches raise NotifyFail followed
 * by NotifyComplete.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using SYNOZO.Replication.Configuration;
using SYNOZO.Replication.Manual.Common;
using Netty;
using Netty.Chunk;
using Netty.Delegate;
using SYNOZO.Replication.Repository;
using SYNOZO.Replication.Resource;
using SYNOZO.Replication.Utility;
using ZipFile = ICSharpCode.SharpZipLib.Zip.ZipFile;
using SYNOZO.Replication.Resource.Model;


namespace SYNOZO.Replication.Core
{
    [Obsolete("走socket传输")]
    public class TransferProcessor
    {
        /// <summary>
        /// Guards only the lazy creation of the shared instance in Instance; the per-instance
        /// worklist is locked separately on itself.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Resource file of export queries, grouped by version and then by output name; ExportCsv
        /// loads it on each run and stops with a failure if it does not exist.
        /// </summary>
        private static readonly string ResourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration/Command.res");

        /// <summary>
        /// Root folder for CSV exports; OutputFiles writes each run into a subfolder named after
        /// the database, and PackFile deletes that subfolder once it has zipped it.
        /// </summary>
        private static readonly string CsvOutput = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSV");

        /// <summary>
        /// Folder for packed exports; each zip is first written as &lt;database&gt;.zip and then
        /// renamed with its hash in front.
        /// </summary>
        private static readonly string ZipOutput = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZIP");

        /// <summary>
        /// Created on first use of Instance; the constructor is public, so callers can still make
        /// separate objects, each with its own worklist.
        /// </summary>
        private static TransferProcessor instance;

        /// <summary>
        /// Paths currently handed to a ChunkClient. UploadToServer and UploadToServerByLocalMode
        /// add a path and skip it if it is already present, so the same file is not sent twice at
        /// once; OnSendComplete and OnDisconnect remove it again. Every access locks the list
        /// itself, because uploads start from background threads.
        /// </summary>
        private List<string> worklist = new List<string>();

        public TransferProcessor()
        {
        }

        /// <summary>
        /// The null check and the creation both run under lockObject, so concurrent first calls
        /// through this property create just one instance.
        /// </summary>
        public static TransferProcessor Instance
        {
            get
            {
                lock (lockObject)
                {
                    if (instance == null)
                    {
                        instance = new TransferProcessor();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Raised when an operation ends: on success through OnSendComplete, and on most failures
        /// right after NotifyFail. It is also handed to each ChunkClient.
        /// </summary>
        public EventHandler NotifyComplete { get; set; }

        /// <summary>
        /// Receives the hash of each compressed .up file or packed zip right after it is computed,
        /// before any upload starts.
        /// </summary>
        public Action<string> CompressedFileHashHandler { get; set; }

        /// <summary>
        /// Receives short status texts from the manual flows; some failure paths send an empty
        /// string.
        /// </summary>
        public Action<string> TipHandler { get; set; }

        /// <summary>
        /// Raised with the failure message as the sender and null event args; see InvokeNotifyFail.
        /// </summary>
        public EventHandler NotifyFail { get; set; }

        /// <summary>
        /// Handed as is to each ChunkClient for chunk progress, and also invoked through
        /// HandleProcessNotify.
        /// </summary>
        public ProcessNotifyHandler ProcessNotify { get; set; }

        /// <summary>
        /// Scheduled entry point; it does not force the run, so CanBackup still applies the
        /// interval from TransferConfiguration.
        /// </summary>
        public void Backup()
        {
            Backup(false);
        }

        /// <summary>
        /// Starts BackupTask on a below-normal background thread and returns at once. The flag
        /// travels boxed as the thread state, and true skips the interval check in CanBackup.
        /// Because the thread is a background thread, it does not keep the process alive when the
        /// application exits.
        /// </summary>
        public void Backup(bool immediately)
        {
            Thread t = new Thread(BackupTask);
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Start(immediately);
        }

        /// <summary>
        /// Runs on the caller's thread. It copies the chosen file into the backup workspace,
        /// deflates the copy to a hash-named .up file and sends it as a scheduled upload through
        /// UploadToServer. Any exception, including one from reading configuration, ends in the
        /// catch, which logs it and reports a generic failure followed by completion.
        /// </summary>
        public void ManualUpload(string sourceFile)
        {
            this.InvokeTipHandler("开始处理文件...");
            // Copy target in the backup workspace, named by the current time down to the
            // millisecond, e.g. backup\<17-digit timestamp>.full; the .full part later makes
            // UploadToServer tag the upload as full.
            string backupPath = GetWorkspace(string.Format("{0:yyyyMMddHHmmssfff}.full", DateTime.Now));
            try
            {
                this.InvokeTipHandler("正在读取配置...");
                SetupConfiguration setupConfig = XmlConfigurationMapper.Get<SetupConfiguration>();
                TransferConfiguration transferConfig = XmlConfigurationMapper.Get<TransferConfiguration>();
                this.InvokeTipHandler("正在拷贝文件...");
                if (string.IsNullOrEmpty(sourceFile) || !File.Exists(sourceFile))
                {
                    this.InvokeNotifyFail(string.Format("文件[{0}]不存在或已删除！", sourceFile), null);
                    this.HandleNotifyComplete(null, EventArgs.Empty);
                    return;
                }
                // File.Copy without overwrite throws if the target already exists; that exception,
                // like any other here, lands in the catch below.
                File.Copy(sourceFile, backupPath);
                this.InvokeTipHandler("正在压缩文件...");
                // CompressBackup deletes the copy once it is compressed and returns the new .up
                // path. On failure it returns null after it has already raised NotifyFail and
                // NotifyComplete.
                string uploadFile = this.CompressBackup(backupPath);
                if (string.IsNullOrEmpty(uploadFile))
                {
                    // Returns without notifying, because CompressBackup has already reported the
                    // failure.
                    return;
                }
                this.InvokeTipHandler("正在上传文件...");
                this.UploadToServer(new List<string>() { uploadFile }, setupConfig, transferConfig);
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("手动上传失败,失败内容:\r\n", ex);
                this.InvokeNotifyFail("上传失败，详情查看日志！", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
            }
            finally
            {
                // Normally the copy is already gone after compression; this removes it when
                // compression failed or never ran, and a failed delete is ignored.
                if (File.Exists(backupPath))
                {
                    try
                    {
                        File.Delete(backupPath);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs ManualUploadByLocalModeTask on a below-normal background thread with the path as
        /// thread state, so restore, export and upload do not block the caller.
        /// </summary>
        public void BeginManualUploadByLocalMode(string fileFullPath)
        {
            Thread t = new Thread(this.ManualUploadByLocalModeTask);
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Start(fileFullPath);
        }

        /// <summary>
        /// Turns a local backup into a zip of CSV exports and uploads it. For version CY, compared
        /// case-insensitively here, the given file is opened directly as a SQLite database. For any
        /// other version the file is restored into a temporary SQL Server database, exported, and
        /// that database is dropped again whether the export worked or not. Each failing step
        /// reports its own failure before this method returns.
        /// </summary>
        public void ManualUploadByLocalModeTask(object fileFullPath)
        {
            this.InvokeTipHandler("开始处理文件...");
            // The thread state arrives as object; a null, empty or non-string value is reported as
            // a missing path.
            string backupPath = fileFullPath as string;
            if (string.IsNullOrEmpty(backupPath))
            {
                this.InvokeNotifyFail("备份文件处理失败，路径不存在！", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return;
            }
            SetupConfiguration setupConfig = XmlConfigurationMapper.Get<SetupConfiguration>();
            if (setupConfig == null)
            {
                this.InvokeNotifyFail(string.Format("备份文件[{0}]处理失败，请填写配置信息！", backupPath), null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return;
            }
            //CY目录下为SQLite
            if (!string.IsNullOrEmpty(setupConfig.Version) && setupConfig.Version.ToLower(CultureInfo.InvariantCulture).Equals("cy"))
            {
                this.InvokeTipHandler("连接SQLite数据库...");
                // The SQLite exporter in GenerateFiles reads its database path from SqliteDbPath,
                // so this must be set on this same config object before ExportCsv.
                setupConfig.SqliteDbPath = backupPath;
                SQLiteHelper sqlHelper = SQLiteHelper.CreateInstance(backupPath, null);
                // A failed connection check reports its own message and stops before any export.
                if (sqlHelper.ConnValid())
                {
                    this.InvokeTipHandler("导出数据...");
                    // There is no restored database on the SQLite path, so a name of the form
                    // ERP<Version><17-digit timestamp> is built here. ExportCsv uses it as the CSV
                    // folder name and the zip name, and also writes it into setupConfig.Database.
                    string outputDir = string.Format("ERP{0}{1:yyyyMMddHHmmssfff}", setupConfig.Version, DateTime.Now);
                    string outFilePath = string.Empty;
                    // ExportCsv has already reported any failure, so only an empty tip is sent
                    // here.
                    if (!this.ExportCsv(outputDir, out outFilePath, setupConfig))
                    {
                        this.InvokeTipHandler(string.Empty);
                        return;
                    }
                    this.InvokeTipHandler("上传数据...");
                    this.UploadByLocalMode(outFilePath, setupConfig);
                    return;
                }
                else
                {
                    this.InvokeNotifyFail("SQLite数据库连接失败，请检查数据库文件是否可供连接！", null);
                    this.HandleNotifyComplete(null, EventArgs.Empty);
                    return;
                }
            }
            // DatabaseConnCheck, RestoreDatabase and DeleteDatabase all use this
            // CreateConnection(0) connection; the export itself connects through
            // setupConfig.CreateConnectionString(dbname) in GenerateFiles.
            string connection = SetupConfiguration.CreateConnection(0);
            this.InvokeTipHandler("连接数据库...");
            if (this.DatabaseConnCheck(connection))
            {
                string restoreDbName = string.Empty;
                this.InvokeTipHandler("还原数据库...");
                // RestoreDatabase reports its own failure. On success it returns the generated
                // database name through restoreDbName.
                if (!this.RestoreDatabase(backupPath, out restoreDbName, setupConfig))
                {
                    return;
                }
                this.InvokeTipHandler("导出数据...");
                string filePath = string.Empty;
                // On a failed export the restored database is dropped before returning, so it does
                // not stay on the server.
                if (!this.ExportCsv(restoreDbName, out filePath, setupConfig))
                {
                    this.InvokeTipHandler("删除数据库...");
                    this.DeleteDatabase(restoreDbName);
                    this.InvokeTipHandler(string.Empty);
                    return;
                }
                // DeleteDatabase reports a failed drop itself, and the upload still goes ahead
                // afterwards.
                this.InvokeTipHandler("删除数据库...");
                this.DeleteDatabase(restoreDbName);
                this.InvokeTipHandler("上传数据...");
                this.UploadByLocalMode(filePath, setupConfig);
                return;
            }
            else
            {
                this.InvokeNotifyFail("数据库连接失败，请检查是否安装并开启数据库服务！", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return;
            }
        }

        private bool DeleteDatabase(string dbName)
        {
            string connection = SetupConfiguration.CreateConnection(0);
            using (SqlConnection conn = new SqlConnection(connection))
            {
                SqlCommand command = conn.CreateCommand();
                command.CommandTimeout = (int)TimeSpan.FromMinutes(30).TotalSeconds;
                command.CommandText = "DECLARE @CMD NVARCHAR(100) " +
                                                  "IF EXISTS (SELECT name FROM master.dbo.sysdatabases WHERE name =@database) " +
                                                   " BEGIN " +
                                                   "    IF EXISTS(SELECT spid FROM master.dbo.sysprocesses WHERE dbid=DB_ID(@database)) " +
                                                    "       BEGIN " +
                                                     "         SELECT @CMD = 'kill   ' + CAST(spid AS VARCHAR) " +
                                                     "         FROM master.dbo.sysprocesses " +
                                                     "         WHERE dbid = DB_ID(@database) " +
                                                     "          EXEC(@CMD) " +
                                                      "     END SET @CMD='DROP DATABASE '+QUOTENAME(@database) " +
                                                     "  EXEC(@CMD) " +
                                                  " END ";
                command.CommandType = CommandType.Text;
                command.Parameters.Add("@database", SqlDbType.NVarChar).Value = dbName;
                try
                {
                    conn.Open();
                    command.ExecuteNonQuery();
                    return true;
                }
                catch (Exception e)
                {
                    LoggerHelper.Error(string.Format("删除数据库[{0}]失！信息：\r\n", dbName), e);
                    this.InvokeNotifyFail(string.Format("删除数据库[{0}]失败,请手动删除！信息请查看日志\r\n", dbName), null);
                    return false;
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Public entry for uploading an existing zip. Config is read here when it is not passed
        /// in. Any exception from reading it or from starting the send is logged and reported as a
        /// failure followed by completion.
        /// </summary>
        public void UploadByLocalMode(string zipFilePath, SetupConfiguration setupConfig = null)
        {
            try
            {
                if (setupConfig == null)
                {
                    setupConfig = XmlConfigurationMapper.Get<SetupConfiguration>();
                }
                TransferConfiguration transferConfig = XmlConfigurationMapper.Get<TransferConfiguration>();
                this.UploadToServerByLocalMode(zipFilePath, setupConfig, transferConfig);
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("上传失败,失败内容:\r\n", ex);
                this.InvokeNotifyFail("上传失败！请查看日志！", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Sends one zip as a manual full upload. An empty or missing path is reported as a
        /// failure; a path already in the worklist returns silently, because that file is already
        /// being sent.
        /// </summary>
        private void UploadToServerByLocalMode(string zipFilePath, SetupConfiguration setupConfig, TransferConfiguration transferConfig)
        {
            if (string.IsNullOrEmpty(zipFilePath))
            {
                this.InvokeNotifyFail("文件不存在或已删除，上传失败", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return;
            }
            if (!File.Exists(zipFilePath))
            {
                this.InvokeNotifyFail(string.Format("文件{0}不存在或已删除，上传失败！", zipFilePath), null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return;
            }

            // The check and the add happen under one lock, so two threads cannot both pass the
            // Contains test for the same path.
            lock (this.worklist)
            {
                if (this.worklist.Contains(zipFilePath))
                {
                    return;
                }
                else
                {
                    this.worklist.Add(zipFilePath);
                }
            }

            // With no server host configured, the zip is deleted and the failure reported.
            if (string.IsNullOrEmpty(transferConfig.Host))
            {
                File.Delete(zipFilePath);
                this.InvokeNotifyFail("尚未配置服务器地址,文件" + zipFilePath + "上传失败！", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return;
            }

            // The token carries the file path and host, plus company, mobile, database and version
            // from setup config; SourceType Manual marks it as a manual upload.
            UserToken token = new UserToken(zipFilePath, transferConfig.Host);
            token.SourceType = (int)DataSrcType.Manual;
            token.Company = setupConfig.Company;
            token.Mobile = setupConfig.Mobile;
            token.Database = setupConfig.Database;
            token.Version = setupConfig.Version;
            // Always full here, unlike UploadToServer, which derives the type from the file name.
            token.Type = "full";

            // A new client is made for each file. Its SendComplete goes to OnSendComplete, which
            // removes the sender path from the worklist and deletes that file; the other callbacks
            // are passed straight through to the caller's delegates.
            ChunkClient client = new ChunkClient();
            client.SendComplete = this.OnSendComplete;
            client.NotifyComplete = this.NotifyComplete;
            client.ProcessNotify = this.ProcessNotify;
            client.NotifyFail = this.NotifyFail;
            client.Send(token);
        }

        private bool RestoreDatabase(string backupFilePath, out string restoreDbName, SetupConfiguration config = null)
        {
            restoreDbName = string.Empty;
            config = config ?? XmlConfigurationMapper.Get<SetupConfiguration>();
            if (config == null)
            {
                this.InvokeNotifyFail(string.Format("备份文件[{0}还原失败，请填写配置信息！", backupFilePath), null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return false;
            }
            // Example: Version X gives ERPX followed by a 17-digit timestamp from year down to
            // milliseconds, so each run gets its own name down to the millisecond.
            string dbName = string.Format("ERP{0}{1:yyyyMMddHHmmssfff}", config.Version, DateTime.Now);

            string connection = SetupConfiguration.CreateConnection(0);
            using (SqlConnection conn = new SqlConnection(connection))
            {
                SqlCommand command = conn.CreateCommand();
                command.CommandTimeout = (int)TimeSpan.FromMinutes(30).TotalSeconds;
                command.CommandText = "UP_EC_RestoreDatabase";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add("@dbname", SqlDbType.NVarChar).Value = dbName;
                // For x\y\db.bak this sends @backpath x\y and @backFile db.bak.
                command.Parameters.Add("@backpath", SqlDbType.NVarChar).Value = Path.GetDirectoryName(backupFilePath);
                command.Parameters.Add("@backFile", SqlDbType.NVarChar).Value = Path.GetFileName(backupFilePath);
                command.Parameters.Add("@fullback", SqlDbType.NVarChar).Value = string.Empty;
                command.Parameters.Add("@restoretype", SqlDbType.NVarChar).Value = "full";
                try
                {
                    conn.Open();
                    // Any positive row count counts as success; zero or a negative value is
                    // treated as failure.
                    bool restoreSuccess = command.ExecuteNonQuery() > 0;
                    if (restoreSuccess)
                    {
                        restoreDbName = dbName;
                    }
                    else
                    {
                        this.InvokeNotifyFail(string.Format("还原数据库文件[{0}]失败\r\n", backupFilePath), null);
                        this.HandleNotifyComplete(null, EventArgs.Empty);
                    }
                    return restoreSuccess;
                }
                catch (Exception e)
                {
                    LoggerHelper.Error(string.Format("还原数据库文件[{0}]失败！信息：{1}\r\n", backupFilePath, e.Message), e);
                    this.InvokeNotifyFail(string.Format("还原数据库文件[{0}]失败！信息请查看日志\r\n", backupFilePath), null);
                    this.HandleNotifyComplete(null, EventArgs.Empty);
                    return false;
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Exports the configured queries for setupConfig.Version from dbName into CSV files, packs
        /// them into a hash-named zip and returns its path through filePath. It writes dbName into
        /// setupConfig.Database before validation, so the caller's config object is changed. The
        /// checks after GenerateFiles return false without raising anything themselves.
        /// </summary>
        private bool ExportCsv(string dbName, out string filePath, SetupConfiguration setupConfig = null)
        {
            setupConfig = setupConfig ?? XmlConfigurationMapper.Get<SetupConfiguration>();
            filePath = string.Empty;
            try
            {
                if (!File.Exists(ResourcePath))
                {
                    LoggerHelper.Error(string.Format("无法找到资源文件：{0}.\r\n", ResourcePath));
                    this.InvokeNotifyFail(string.Format("无法找到资源文件：{0}.", ResourcePath), null);
                    this.HandleNotifyComplete(null, EventArgs.Empty);
                    return false;
                }

                // Valid() is therefore checked against the export database name, not the name
                // stored in configuration.
                setupConfig.Database = dbName;
                if (!setupConfig.Valid())
                {
                    this.InvokeNotifyFail("工具未配置完成！", null);
                    this.HandleNotifyComplete(null, EventArgs.Empty);
                    return false;
                }
                if (string.IsNullOrEmpty(dbName))
                {
                    LoggerHelper.Error(string.Format("{0} 数据库名称为空！\r\n", setupConfig.Company));
                    this.InvokeNotifyFail("数据库名称不能为空！", null);
                    this.HandleNotifyComplete(null, EventArgs.Empty);
                    return false;
                }

                //取指定版本的命令
                Dictionary<string, Dictionary<string, string>> commands =
                    ResourceLoader.Load(File.OpenRead(ResourcePath));

                // The loaded resource maps each version to its name-to-query pairs; the version
                // must be a key of that dictionary, or the export stops with a failure.
                if (!commands.ContainsKey(setupConfig.Version))
                {
                    LoggerHelper.Error(string.Format("无法找到版本号：[{0}]对应的导出脚本.\r\n", setupConfig.Version));
                    this.InvokeNotifyFail(string.Format("无法找到版本号：[{0}]对应的导出脚本.", setupConfig.Version), null);
                    this.HandleNotifyComplete(null, EventArgs.Empty);
                    return false;
                }

                // Both output roots are created if they do not exist.
                if (!Directory.Exists(CsvOutput))
                {
                    Directory.CreateDirectory(CsvOutput);
                }
                if (!Directory.Exists(ZipOutput))
                {
                    Directory.CreateDirectory(ZipOutput);
                }

                // Each entry becomes one CSV: the key is the file name and the value is the query
                // text.
                Dictionary<string, string> executeCommands = commands[setupConfig.Version];

                //创建文件存放目录
                string resultDirPath = string.Empty;
                //导出文件
                if (!this.GenerateFiles(executeCommands, setupConfig, dbName, out resultDirPath))
                {
                    return false;
                }
                //导出文件不能为空
                if (string.IsNullOrEmpty(resultDirPath))
                {
                    return false;
                }
                //打包
                string packPath = Path.Combine(ZipOutput, dbName + ".zip");
                string hash = string.Empty;
                // PackFile zips the folder and then deletes it. It returns the renamed
                // <hash>_<dbName>.zip path, or an empty string, and sends the hash to
                // CompressedFileHashHandler itself.
                string resultPackedFile = this.PackFile(packPath, resultDirPath, out hash);
                //打包文件必须存在
                if (string.IsNullOrEmpty(resultPackedFile) || !File.Exists(resultPackedFile))
                {
                    return false;
                }
                filePath = resultPackedFile;
                return true;
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("备份处理失败,失败内容:\r\n", ex);
                this.InvokeNotifyFail("解析失败，请查看日志！", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return false;
            }
        }

        /// <summary>
        /// Chooses where the queries run and hands off to OutputFiles. When Version is exactly CY,
        /// the connection argument is the SQLite file path from SqliteDbPath; otherwise it is a SQL
        /// Server connection string for dbname. An exception here removes the whole CsvOutput
        /// folder with everything in it, then reports the failure.
        /// </summary>
        private bool GenerateFiles(Dictionary<string, string> commands, SetupConfiguration setupConfig,
            string dbname, out string resultDirPath)
        {
            resultDirPath = string.Empty;
            try
            {
                if (!Directory.Exists(CsvOutput))
                {
                    Directory.CreateDirectory(CsvOutput);
                }
                return this.OutputFiles(commands,
                    //主要指定版本为CY目录下则使用Sqlite
                    !string.IsNullOrEmpty(setupConfig.Version) &&
                    setupConfig.Version.Equals("CY")
                        ? setupConfig.SqliteDbPath
                        : setupConfig.CreateConnectionString(dbname),
                    dbname,
                    out resultDirPath,
                    setupConfig.Version
                    );
            }
            catch (Exception ex)
            {
                if (Directory.Exists(CsvOutput))
                {
                    Directory.Delete(CsvOutput, true);
                }
                LoggerHelper.Error("数据脚本导出失败！内容：\r\n", ex);
                this.InvokeNotifyFail("数据脚本导出失败，请查看日志！", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return false;
            }
        }

        /// <summary>
        /// Runs each query into &lt;CsvOutput&gt;\&lt;dir&gt;\&lt;key&gt;.csv, or straight into
        /// CsvOutput when dir is empty, and returns the folder through resultDirPath when every
        /// query succeeded.
        /// </summary>
        private bool OutputFiles(Dictionary<string, string> commands, string connection,
            string dir, out string resultDirPath, string version)
        {
            resultDirPath = string.Empty;
            bool result = true;
            //创建文件夹
            string path = string.IsNullOrEmpty(dir)
                ? CsvOutput : Path.Combine(CsvOutput, dir);
            // The folder is created inside the loop, so an empty command set creates no folder but
            // still returns true with that path. PackFile then finds no folder and reports a
            // failure.
            foreach (KeyValuePair<string, string> kv in commands)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string fileName = Path.Combine(path, kv.Key + ".csv");
                // &= always evaluates its right side, so every query runs even after an earlier
                // one failed, and each failure raises its own NotifyFail and NotifyComplete.
                // Version must be exactly CY to pick the SQLite exporter.
                result &= (version
                    .Equals("CY")) ? this.ExportFilesForSQLite(kv.Key, kv.Value, connection, fileName) : this.ExportFiles(kv.Key, kv.Value,
                    connection,
                    fileName);
            }
            // If any query failed, the folder with its partial CSVs is deleted and resultDirPath
            // stays empty.
            if (result)
            {
                resultDirPath = path;
            }
            else
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            return result;
        }

        /// <summary>
        /// Fills a DataTable from the query on a fresh SQL Server connection with a 5-minute
        /// (300-second) timeout, then writes it with SaveFile. The connection is disposed when the
        /// using block ends, before the file is written.
        /// </summary>
        private bool ExportFiles(string name, string commandText, string connection, string csvFileName)
        {
            DataTable dt = new DataTable();
            try
            {
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    conn.Open();
                    SqlCommand command = conn.CreateCommand();
                    command.CommandTimeout = (int)TimeSpan.FromMinutes(5).TotalSeconds;
                    command.CommandText = commandText;
                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                    adapter.Fill(dt);
                }
            }
            catch (Exception e)
            {
                LoggerHelper.Error(string.Format("导出{0}失败,失败脚本:\r\n{1},失败内容:\r\n", name, commandText), e);
                this.InvokeNotifyFail(string.Format("导出{0}失败,详情查看日志！\r\n", name), null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return false;
            }
            return this.SaveFile(dt, csvFileName);
        }

        /// <summary>
        /// SQLite counterpart of ExportFiles. filePath is the database file, the result table is
        /// named tb, and the timeout is 300 seconds. A null or empty result set is turned into an
        /// exception, so it is logged and reported like any other query failure.
        /// </summary>
        private bool ExportFilesForSQLite(string name, string commandText, string filePath, string csvFileName)
        {
            try
            {
                SQLiteHelper sqlHelper = SQLiteHelper.CreateInstance(filePath, null);
                DataSet dataSet = sqlHelper.Query(commandText, "tb", (int)TimeSpan.FromMinutes(5).TotalSeconds);
                if (dataSet == null || dataSet.Tables.Count == 0)
                {
                    throw new Exception("查询失败！");
                }
                return this.SaveFile(dataSet.Tables[0], csvFileName);
            }
            catch (Exception e)
            {
                LoggerHelper.Error(string.Format("导出{0}失败,失败脚本:\r\n{1},失败内容:\r\n", name, commandText), e);
                this.InvokeNotifyFail(string.Format("导出{0}失败,详情查看日志！\r\n", name), null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return false;
            }
        }

        /// <summary>
        /// Writes the table as UTF-8 CSV with a byte order mark, replacing any existing file. It
        /// writes one header line of column names as they are, then one line per row. Values come
        /// from ToString, so a DBNull cell becomes an empty field. Example: a row with a,b and say
        /// "hi" gives a，b,"say ""hi""". Header names do not get the quoting applied to values.
        /// </summary>
        private bool SaveFile(DataTable dt, string fileName)
        {
            try
            {
                using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter streamWriter =
                        new StreamWriter(fileStream, System.Text.Encoding.UTF8))
                    {
                        string data = "";
                        //写出列名称
                        for (int i = 0; i < dt.Columns.Count; i++)
                        {
                            data += dt.Columns[i].ColumnName;
                            if (i < dt.Columns.Count - 1)
                            {
                                data += ",";
                            }
                        }
                        streamWriter.WriteLine(data);
                        ////写出各行数据
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            data = "";
                            for (int j = 0; j < dt.Columns.Count; j++)
                            {
                                // Commas inside a value become the full-width comma so they don't
                                // split the field. A value with a quote or a line break is quoted,
                                // with its quotes doubled, so it stays one field of one row.
                                string value = dt.Rows[i][j].ToString().Replace(",", "，");
                                if (value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                                {
                                    value = "\"" + value.Replace("\"", "\"\"") + "\"";
                                }
                                data += value;
                                if (j < dt.Columns.Count - 1)
                                {
                                    data += ",";
                                }
                            }
                            streamWriter.WriteLine(data);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LoggerHelper.Error(string.Format("保存文件{0}失败！失败内容：\r\n", Path.GetFileName(fileName)), e);
                this.InvokeNotifyFail(string.Format("保存文件{0}失败,详情查看日志！\r\n", Path.GetFileName(fileName)), null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return false;
            }
        }

        /// <summary>
        /// Zips every .csv in the input folder, flat by file name, into packFile, hashes the zip,
        /// reports the hash and renames the zip with the hash in front. Returns the new path, or an
        /// empty string after any failure. The finally block deletes the input folder on every
        /// path, so afterwards the CSVs exist only inside the zip.
        /// </summary>
        private string PackFile(string packFile, string input, out string hash)
        {
            hash = string.Empty;
            try
            {
                //清除旧的packFile
                if (File.Exists(packFile))
                {
                    // A zip left under the same name by an earlier run is removed first, so
                    // ZipFile.Create starts from an empty archive.
                    File.Delete(packFile);
                }
                DirectoryInfo di = new DirectoryInfo(input);
                if (!di.Exists)
                {
                    this.InvokeNotifyFail("文件合并打包失败，未查找到导出文件！", null);
                    this.HandleNotifyComplete(null, EventArgs.Empty);
                    return string.Empty;
                }
                // Files are added between BeginUpdate and CommitUpdate, and the ZipFile is
                // disposed before the file is hashed.
                using (ZipFile newFile = ZipFile.Create(packFile))
                {
                    newFile.BeginUpdate();
                    string[] fileNames = Directory.GetFiles(input, "*.csv");
                    foreach (string f in fileNames)
                    {
                        newFile.Add(f, Path.GetFileName(f));
                    }
                    newFile.CommitUpdate();
                }
                if (File.Exists(packFile))
                {
                    // An empty hash counts as a failed check: the zip is deleted and the failure
                    // reported.
                    hash = AppHelper.ComputeHash(packFile);
                    if (string.IsNullOrEmpty(hash))
                    {
                        LoggerHelper.Error(string.Format("文件 {0} hash校验失败！\r\n", Path.GetFileName(packFile)));
                        File.Delete(packFile);
                        this.InvokeNotifyFail(string.Format("文件 {0} hash校验失败！", Path.GetFileName(packFile)), null);
                        this.HandleNotifyComplete(null, EventArgs.Empty);
                        return string.Empty;
                    }
                    this.InvokeCompressedFileHashHandler(hash);
                    // Renames by putting the hash in front of the file name. For example,
                    // ZIP\ERPX1.zip becomes ZIP\<hash>_ERPX1.zip. The old name is gone after the
                    // move, so callers must use the returned path.
                    string newPackFile = Path.Combine(Path.GetDirectoryName(packFile), hash + "_" + Path.GetFileName(packFile));
                    if (File.Exists(newPackFile))
                    {
                        File.Delete(newPackFile);
                    }
                    File.Move(packFile, newPackFile);
                    // packFile now names the renamed file; it is returned after the finally block
                    // has removed the CSV folder.
                    packFile = newPackFile;
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("打包文件失败，失败内容：\r\n", ex);
                this.InvokeNotifyFail("压缩文件失败！详情查看日志！", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return string.Empty;
            }
            finally
            {
                if (Directory.Exists(input))
                {
                    Directory.Delete(input, true);
                }
            }
            return packFile;
        }

        /// <summary>
        /// Opens and closes a connection only to test it; any exception, including one from a
        /// malformed connection string, gives false with nothing logged.
        /// </summary>
        private bool DatabaseConnCheck(string connection)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    conn.Open();
                    conn.Close();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Background body of Backup. Order matters here. Pending .up files from earlier runs are
        /// resent first and end the run. Only when none remain does it check the interval (unless
        /// forced), take a full or incremental backup, compress and upload it, and then save the
        /// current time as OptionTime. Exceptions that reach this method are only logged.
        /// </summary>
        private void BackupTask(object state)
        {
            List<string> backupFiles = null;
            // The state is the boxed bool passed in from Backup(bool).
            bool immediately = (bool)state;
            try
            {
                // Marker files in the application folder; either one forces a full backup on the
                // next run, and both are deleted afterwards.
                string fullbackFile = AppDomain.CurrentDomain.BaseDirectory + "now.full";
                string fullbackFile2 = AppDomain.CurrentDomain.BaseDirectory + "now.full.txt";

                TransferConfiguration transferConfig = XmlConfigurationMapper.Get<TransferConfiguration>();
                SetupConfiguration setupConfig = XmlConfigurationMapper.Get<SetupConfiguration>();
                // Without a valid setup the run stops before anything else, including the resend
                // of pending files.
                if (!setupConfig.Valid())
                {
                    LoggerHelper.Warn("基础信息不完整,无法备份.");
                    return;
                }

                // Leftover .up files are uploaded first; no new backup is taken on this run and
                // OptionTime is not updated.
                string[] all = this.GetUploadList();
                if (all != null && all.Length > 0)
                {
                    this.UploadToServer(all, setupConfig, transferConfig);
                    return;
                }

                // immediately skips the interval check.
                if (!immediately && !this.CanBackup(setupConfig, transferConfig))
                {
                    return;
                }
                bool isFullBackup = File.Exists(fullbackFile) || File.Exists(fullbackFile2);
                try
                {
                    // ShouldFullBackup is consulted only when no marker file exists.
                    if (isFullBackup || this.ShouldFullBackup(setupConfig))
                    {
                        backupFiles = this.GetFullBackupFile(setupConfig);
                    }
                    else
                    {
                        backupFiles = this.GetAdditionBackupFile(setupConfig);
                    }
                    if (backupFiles == null || backupFiles.Count == 0)
                    {
                        LoggerHelper.Info("备份文件失败,取消上传.");
                        return;
                    }
                }
                finally
                {
                    // The markers are removed whether the backup worked or threw, so each marker
                    // triggers one attempt at most.
                    if (File.Exists(fullbackFile))
                    {
                        File.Delete(fullbackFile);
                    }
                    if (File.Exists(fullbackFile2))
                    {
                        File.Delete(fullbackFile2);
                    }
                }
                this.UploadToServer(backupFiles, setupConfig, transferConfig);
                // The time is saved after the upload call returns, as DateTime.Now.ToString() in
                // the current culture. CanBackup and ShouldFullBackup read it back with
                // DateTime.TryParse.
                setupConfig.OptionTime = DateTime.Now.ToString();
                XmlConfigurationMapper.Set<SetupConfiguration>(setupConfig);
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("备份处理失败,失败内容:\r\n", ex);
            }
        }

        /// <summary>
        /// OnSendComplete deletes each file once its send completes, so .up files found here have
        /// not been reported as sent.
        /// </summary>
        private string[] GetUploadList()
        {
            string workspace = this.GetWorkspace(null);
            string[] all = Directory.GetFiles(workspace, "*.up");
            return all;
        }

        /// <summary>
        /// Returns the backup folder under the application folder, creating it if needed, or a path
        /// inside it when fileName is given.
        /// </summary>
        private string GetWorkspace(string fileName)
        {
            string workspace = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backup");
            if (!Directory.Exists(workspace))
            {
                Directory.CreateDirectory(workspace);
            }
            if (string.IsNullOrEmpty(fileName))
            {
                return workspace;
            }
            return Path.Combine(workspace, fileName);
        }

        /// <summary>
        /// Sends each existing file that is not already in the worklist as a scheduled upload.
        /// Files with an empty path, missing files, files already being sent, or files met while
        /// the host is unset all count as skipped; an unset host also deletes the file. A single
        /// NotifyFail and NotifyComplete is raised for the batch only when every file was skipped
        /// and there was at least one.
        /// </summary>
        private void UploadToServer(IEnumerable<string> backupFiles, SetupConfiguration setupConfig, TransferConfiguration transferConfig)
        {
            int skippedCount = 0;
            int totalCount = 0;
            foreach (string backupFile in backupFiles)
            {
                totalCount++;
                if (string.IsNullOrEmpty(backupFile) || !File.Exists(backupFile))
                {
                    LoggerHelper.Warn("备份文件不存在,取消上传.");
                    skippedCount++;
                    continue;
                }
                // Same check-and-add under one lock as in UploadToServerByLocalMode, so a path is
                // claimed by one sender only.
                lock (this.worklist)
                {
                    if (this.worklist.Contains(backupFile))
                    {
                        skippedCount++;
                        continue;
                    }
                    else
                    {
                        this.worklist.Add(backupFile);
                    }
                }

                if (string.IsNullOrEmpty(transferConfig.Host))
                {
                    File.Delete(backupFile);
                    LoggerHelper.Warn("尚未配置服务器地址,取消上传.");
                    skippedCount++;
                    continue;
                }

                UserToken token = new UserToken(backupFile, transferConfig.Host);
                token.SourceType = (int)DataSrcType.Schedule;
                token.Company = setupConfig.Company;
                token.Mobile = setupConfig.Mobile;
                token.Database = setupConfig.Database;
                token.Version = setupConfig.Version;
                // The type comes from the path: a name like <hash>.full.up contains full, while
                // <hash>.addition.up does not. A path with full anywhere else in it, such as in a
                // folder name, also counts as full.
                token.Type = backupFile.Contains("full") ? "full" : "addition";

                ChunkClient client = new ChunkClient();
                client.SendComplete = this.OnSendComplete;
                client.NotifyComplete = this.NotifyComplete;
                client.ProcessNotify = this.ProcessNotify;
                client.NotifyFail = this.NotifyFail;
                client.Send(token);
            }
            if (skippedCount > 0 && skippedCount == totalCount)
            {
                this.InvokeNotifyFail("不满足上传条件，本次上传被终止！", null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns true when no previous time is stored, or when the time since OptionTime exceeds
        /// TransferConfiguration.Interval.
        /// </summary>
        private bool CanBackup(SetupConfiguration setupConfig, TransferConfiguration transferConfig)
        {
            if (string.IsNullOrEmpty(setupConfig.OptionTime))
            {
                return true;
            }
            TimeSpan interval = new TimeSpan();
            DateTime lastTime = new DateTime();

            // When parsing fails, TryParse leaves DateTime.MinValue, so the elapsed time is huge
            // and the backup runs.
            DateTime.TryParse(setupConfig.OptionTime, out lastTime);
            TimeSpan total = DateTime.Now - lastTime;
            // An unparsable interval becomes TimeSpan.Zero, so any positive elapsed time passes.
            // Example: with Interval 01:00:00 and the last run 90 minutes ago, 90 > 60 minutes
            // gives true; 30 minutes ago gives false.
            TimeSpan.TryParse(transferConfig.Interval, out interval);

            if (total > interval)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses a full backup when no time is recorded, or when the last recorded run fell on
        /// the 30th day of its month; otherwise an incremental backup is taken. An unparsable time
        /// becomes DateTime.MinValue, which is day 1, so it gives false.
        /// </summary>
        private bool ShouldFullBackup(SetupConfiguration configuration)
        {
            if (string.IsNullOrEmpty(configuration.OptionTime))
            {
                return true;
            }
            DateTime lastBackup = new DateTime();

            DateTime.TryParse(configuration.OptionTime, out lastBackup);
            if (lastBackup.Day == 30)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Makes one full backup for each database that TransferRepository.EnumerateDatabase
        /// returns, and compresses each one. A copy of the setup with only Database changed is
        /// passed on, so the caller's configuration keeps its own Database value.
        /// </summary>
        private List<string> GetFullBackupFile(SetupConfiguration configuration)
        {
            List<string> backupFiles = new List<string>();
            List<string> databases = TransferRepository.EnumerateDatabase(configuration.CreateConnectionString(),
                configuration.Database);
            foreach (string database in databases)
            {
                SetupConfiguration newSetup = new SetupConfiguration()
                {
                    Address = configuration.Address,
                    AuthType = configuration.AuthType,
                    Company = configuration.Company,
                    Database = database,
                    Mobile = configuration.Mobile,
                    OptionTime = configuration.OptionTime,
                    Password = configuration.Password,
                    UserName = configuration.UserName,
                    Version = configuration.Version
                };

                //新的备份方式
                string workspace = this.GetWorkspace(string.Format("{0:yyyyMMddHHmmssfff}.full", DateTime.Now));
                workspace = TransferRepository.FullBackup(newSetup, workspace);
                // A failed backup gives null, and so does CompressBackup then. UploadToServer treats
                // a null entry as a missing file and skips it.
                backupFiles.Add(this.CompressBackup(workspace));
            }

            return backupFiles;
        }

        /// <summary>
        /// Makes one incremental backup with the original configuration and returns a one-element
        /// list. When backup or compression fails, that element is null, and UploadToServer counts
        /// it as skipped.
        /// </summary>
        private List<string> GetAdditionBackupFile(SetupConfiguration configuration)
        {
            string workspace = this.GetWorkspace(string.Format("{0:yyyyMMddHHmmssfff}.addition", DateTime.Now));
            workspace = TransferRepository.AdditionBackup(configuration, workspace);
            return new List<string> { this.CompressBackup(workspace) };
        }

        private string CompressBackup(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                this.InvokeNotifyFail(string.Format("文件[{0}]不存在或已删除，压缩失败！", fileName), null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return null;
            }
            //压缩为.up文件
            string uploadFile = string.Format("{0}.up", fileName);
            try
            {
                using (FileStream source = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    using (FileStream dest = new FileStream(uploadFile, FileMode.Create, FileAccess.Write))
                    {
                        // Disposing the DeflateStream writes its last compressed block before the
                        // destination file is closed, so the .up file is complete before it is
                        // hashed.
                        using (DeflateStream zipstream = new DeflateStream(dest, CompressionMode.Compress))
                        {
                            this.CopyTo(source, zipstream);
                        }
                    }
                }
                // Only the .up file is uploaded, so the uncompressed backup is removed once it is
                // compressed.
                File.Delete(fileName);
                //改名为hash命名
                if (File.Exists(uploadFile))
                {
                    string hash = AppHelper.ComputeHash(uploadFile);
                    string newUploadFile =
                        uploadFile.Replace(Path.GetFileNameWithoutExtension(fileName), hash);
                    // A leftover file with the target name is removed first, because File.Move
                    // fails when the target already exists.
                    if (File.Exists(newUploadFile))
                    {
                        File.Delete(newUploadFile);
                    }
                    // An empty hash is treated as a failure: the compressed file is deleted and
                    // null is returned.
                    if (string.IsNullOrEmpty(hash))
                    {
                        File.Delete(uploadFile);
                        this.InvokeNotifyFail(string.Format("文件[{0}压缩失败,hash校验失败！]", Path.GetFileName(fileName)),
                            null);
                        this.HandleNotifyComplete(null, EventArgs.Empty);
                        return null;
                    }
                    File.Move(uploadFile, newUploadFile);
                    uploadFile = newUploadFile;
                    // The hash is reported only after the move, when the file already exists under
                    // its final name.
                    this.InvokeCompressedFileHashHandler(hash);
                    return uploadFile;
                }

                this.InvokeNotifyFail(string.Format("文件[{0}压缩失败！]", Path.GetFileName(fileName)),
                    null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return null;
            }
            catch (Exception ex)
            {
                LoggerHelper.Error(string.Format("文件[{0}压缩失败,详情：\r\n",
                    Path.GetFileName(fileName)), ex);
                this.InvokeNotifyFail(string.Format("文件[{0}压缩失败,请查看日志！]", Path.GetFileName(fileName)), null);
                this.HandleNotifyComplete(null, EventArgs.Empty);
                return null;
            }
        }

        /// <summary>
        /// Copies in 1 MiB (1,048,576-byte) blocks until Read returns 0 at the end of the stream,
        /// then flushes dest.
        /// </summary>
        private void CopyTo(Stream source, Stream dest)
        {
            byte[] bytes = new byte[1024 * 1024];
            int cnt;

            while ((cnt = source.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }

            dest.Flush();
        }

        /// <summary>
        /// Removes a token's file from the worklist so that file can be sent again; a message that
        /// is not a UserToken is ignored.
        /// </summary>
        private void OnDisconnect(TcpChannel channel, object message)
        {
            UserToken token = message as UserToken;
            if (token == null)
            {
                return;
            }
            lock (this.worklist)
            {
                this.worklist.Remove(token.FileName);
            }
        }

        /// <summary>
        /// Handles the end of a send. NotifyComplete is raised with this object as sender; then the
        /// sender, taken as the sent file path, is removed from the worklist and its file deleted.
        /// If sender is not a string, the path is null and nothing is removed or deleted. A failed
        /// delete is only logged, so a leftover .up file is found again by GetUploadList on a later
        /// scheduled run.
        /// </summary>
        private void OnSendComplete(object sender, EventArgs e)
        {
            if (this.NotifyComplete != null)
            {
                this.NotifyComplete(this, e);
            }

            string backupFile = sender as string;
            lock (this.worklist)
            {
                if (this.worklist.Contains(backupFile))
                {
                    this.worklist.Remove(backupFile);
                }
            }
            try
            {
                if (File.Exists(backupFile))
                {
                    File.Delete(backupFile);
                }
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("上传完毕,在移除备份文件时失败,失败内容:\r\n", ex);
            }
        }

        /// <summary>
        /// Raises NotifyComplete only when a handler is set, so callers need no null check of their
        /// own.
        /// </summary>
        private void HandleNotifyComplete(object sender, EventArgs args)
        {
            if (this.NotifyComplete != null)
            {
                this.NotifyComplete(sender, args);
            }
        }

        /// <summary>
        /// Forwards chunk progress, total count first and then index, to ProcessNotify when it is
        /// set.
        /// </summary>
        private void HandleProcessNotify(int chunkCount, int chunkIndex)
        {
            if (this.ProcessNotify != null)
            {
                this.ProcessNotify(chunkCount, chunkIndex);
            }
        }

        /// <summary>
        /// Passes a computed hash to CompressedFileHashHandler when it is set.
        /// </summary>
        private void InvokeCompressedFileHashHandler(string hash)
        {
            if (this.CompressedFileHashHandler != null)
            {
                this.CompressedFileHashHandler(hash);
            }
        }

        /// <summary>
        /// Sends a status text to TipHandler when it is set.
        /// </summary>
        private void InvokeTipHandler(string tip)
        {
            if (this.TipHandler != null)
            {
                this.TipHandler(tip);
            }
        }

        /// <summary>
        /// Every failure report in this class goes through here with the message text as the sender
        /// and args left null, so listeners read the text from sender.
        /// </summary>
        private void InvokeNotifyFail(object sender, EventArgs args = null)
        {
            if (this.NotifyFail != null)
            {
                this.NotifyFail(sender, args);
            }
        }

    }
}
