/*
 * Exports data from a set of SQL Server databases to CSV, merges the per-database files into one
 * CSV per script, zips them, and hands the zip to a chunked uploader. A caller takes the shared
 * instance and calls Backup. BackupTask then runs under backupLock: it checks the script resource,
 * the setup and the interval, runs every script of the configured version against each database
 * into CSV/<database>/, and lets PackFile merge same-named files, drop duplicate lines, zip the
 * result into ZIP/ and prefix it with a hash. XcUpload sends each zip through a ChunkClient, with
 * worklist stopping one path from being sent twice at once, and SendComplete deletes the zip once
 * it is sent. The CSV directory is shared by all runs and deleted after each packing or failed
 * export, which is why runs are serialized and Initialize recreates it.
 */
namespace SYNOZO.Replication.Core
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using ICSharpCode.SharpZipLib.Zip;
    using SYNOZO.Replication.Configuration;
    using Netty.Chunk;
    using Netty.Delegate;
    using SYNOZO.Replication.Repository;
    using SYNOZO.Replication.Resource;
    using SYNOZO.Replication.Resource.Model;
    using SYNOZO.Replication.Utility;
    using System.Data.SqlClient;

    /// <summary>
    /// Holds per-instance state (the upload worklist and the backup lock), so the serialization and
    /// duplicate checks below hold only among calls on the same instance, such as the one returned
    /// by Instance.
    /// </summary>
    public class OutputProcessor
    {
        /// <summary>创建锁, 线程安全 </summary>
        private static object lockObject = new object();
        /// <summary>
        /// Created lazily by Instance under lockObject.
        /// </summary>
        private static OutputProcessor instance;
        /// <summary>
        /// Script resource read by BackupTask; if it is missing, every backup ends before any
        /// export.
        /// </summary>
        private static readonly string ResourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration/Command.res");
        /// <summary>
        /// Root for exported CSV files: one subdirectory per database during export, then the
        /// merged files at the top level before zipping.
        /// </summary>
        private static readonly string CsvOutput = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSV");
        /// <summary>
        /// Holds finished zips until SendComplete deletes them; XcUpload with no paths uploads
        /// every .zip found here.
        /// </summary>
        private static readonly string ZipOutput = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZIP");
        /// <summary>
        /// Filled by Notify: {0} is the escaped company and {1} the NotifyStatus name.
        /// </summary>
        private static readonly string NotifyUrl = "http://rep.example/api/notify/call?company={0}&status={1}";
        private static readonly string UploadUrl = "http://rep.example/file/add";

        /// <summary>
        /// Zip paths currently handed to a ChunkClient. Access is locked on the list itself. Paths
        /// are added in XcUploadToServer and removed in SendComplete, so a path stays blocked until
        /// its send completes.
        /// </summary>
        private List<string> worklist = new List<string>();

        /// <summary>备份任务锁, 各次备份共用CSV目录, 依次执行</summary>
        private object backupLock = new object();

        /// <summary>
        /// Makes sure the CSV and ZIP directories exist before any call uses them.
        /// </summary>
        public OutputProcessor()
        {
            this.Initialize();
        }

        /// <summary>
        /// 通知成功
        /// </summary>
        public EventHandler NotifyComplete { get; set; }

        /// <summary>
        /// 通知失败
        /// </summary>
        public EventHandler NotifyFail { get; set; }

        /// <summary>
        /// Passed unchanged to each ChunkClient, which reports chunk progress through it.
        /// </summary>
        public ProcessNotifyHandler ProcessNotify { get; set; }

        /// <summary>
        /// The check and the creation happen inside the lock, so two threads asking at once still
        /// get the same object.
        /// </summary>
        public static OutputProcessor Instance
        {
            get
            {
                lock (lockObject)
                {
                    if (instance == null)
                    {
                        instance = new OutputProcessor();
                    }
                }

                return instance;
            }
        }

        public void Backup(bool immediately)
        {
            // As a background thread, it does not keep the process alive on shutdown. BelowNormal
            // priority keeps the export from competing with the host application. BackupTask runs
            // one backup at a time, so a second call waits for the first.
            Thread thread = new Thread(this.BackupTask) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            // The bool is boxed into the thread state and unboxed by BackupTask.
            thread.Start(immediately);
        }

        /// <summary>
        /// 备份处理任务
        /// </summary>
        public void BackupTask(object state)
        {
            // Backup always passes a bool, so the cast holds; true skips the interval check in
            // CanBackup.
            bool forceBackup = (bool)state;
            // Both configurations are read before waiting on the lock, so a queued run uses the
            // values read when it started.
            TransferConfiguration transferConfig = XmlConfigurationMapper.Get<TransferConfiguration>();
            SetupConfiguration setupConfig = XmlConfigurationMapper.Get<SetupConfiguration>();
            // Entered before the try, so the finally releases the lock only after it is actually
            // held.
            Monitor.Enter(this.backupLock);
            try
            {
                // Each early exit below raises NotifyFail and then NotifyComplete, so subscribers
                // get a final completion signal even on failure.
                if (!File.Exists(ResourcePath))
                {
                    LoggerHelper.Error(string.Format("无法找到资源文件：{0}.", ResourcePath));
                    this.HandleNotifyFail(this, EventArgs.Empty);
                    this.HandleNotifyComplete(this, EventArgs.Empty);
                    return;
                }

                // Recreates the CSV and ZIP directories, because the previous run's PackFile or
                // GenerateFiles deletes the CSV directory.
                this.Initialize();
                if (!setupConfig.Valid())
                {
                    LoggerHelper.Warn("工具尚未配置完成.");
                    this.HandleNotifyFail(this, EventArgs.Empty);
                    this.HandleNotifyComplete(this, EventArgs.Empty);
                    return;
                }

                //判断导出数据时间间隔是否达到配置的时间间隔
                if (!forceBackup && !CanBackup(setupConfig, transferConfig))
                {
                    // Reached only for scheduled runs that are still inside the configured
                    // interval; this counts as a failure for the subscribers.
                    this.HandleNotifyFail(this, EventArgs.Empty);
                    this.HandleNotifyComplete(this, EventArgs.Empty);
                    return;
                }

                // Maps a version to a set of named SQL scripts; each script name later becomes a
                // CSV file name.
                Dictionary<string, Dictionary<string, string>> resource = ResourceLoader.Load(File.OpenRead(ResourcePath));
                if (!resource.ContainsKey(setupConfig.Version))
                {
                    LoggerHelper.Error(string.Format("无法找到版本号：{0},对应的导出脚本.", setupConfig.Version));
                    this.HandleNotifyFail(this, EventArgs.Empty);
                    this.HandleNotifyComplete(this, EventArgs.Empty);
                    return;
                }

                // The server is told a run has started before any export work; the call does not
                // wait for the request.
                this.Notify(setupConfig.Company, NotifyStatus.UPLOADING);
                Dictionary<string, string> commands = resource[setupConfig.Version];
                // Each database name returned gets its own CSV subdirectory, which PackFile later
                // merges.
                List<string> dblist = TransferRepository.EnumerateDatabase(setupConfig.CreateConnectionString(), setupConfig.Database);
                //读取每个数据库的数据导出sql 生成csv文件
                foreach (var db in dblist)
                {
                    // A failed database throws a BusinessException, which ends the loop and skips
                    // packing for every database.
                    this.GenerateFiles(commands, setupConfig, db);
                }

                //将csv加密Zip文件
                string packFile = Path.Combine(ZipOutput, setupConfig.Database + ".zip");
                // Returns the hash-prefixed zip path, or an empty string when hashing failed;
                // other packing failures throw instead.
                string zipFile = this.PackFile(packFile, CsvOutput);
                //如果zip文件为空返回
                if (string.IsNullOrEmpty(zipFile) || !File.Exists(zipFile))
                {
                    LoggerHelper.Error("打包压缩数据失败.");
                    this.HandleNotifyFail(this, EventArgs.Empty);
                    this.HandleNotifyComplete(this, EventArgs.Empty);
                    return;
                }

                //上传Zip文件到服务器
                string[] zipArr = new string[] { zipFile };
                // On this path BackupTask raises neither NotifyFail nor NotifyComplete itself;
                // those come from the ChunkClient handlers wired in XcUploadToServer. If XcUpload
                // throws, it has already sent UPLOAD_FAILURE, and the catch below sends
                // PARSE_FAILURE as well.
                this.XcUpload(setupConfig, zipArr);
            }
            catch (BusinessException)
            {
                // Both catches report PARSE_FAILURE and raise Fail and then Complete; only the
                // general catch logs the exception here.
                this.Notify(setupConfig.Company, NotifyStatus.PARSE_FAILURE);
                this.HandleNotifyFail(this, EventArgs.Empty);
                this.HandleNotifyComplete(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                this.Notify(setupConfig.Company, NotifyStatus.PARSE_FAILURE);
                this.HandleNotifyFail(this, EventArgs.Empty);
                this.HandleNotifyComplete(this, EventArgs.Empty);
                LoggerHelper.Error("备份处理失败,失败内容:\r\n", ex);
            }
            finally
            {
                // Lets the next waiting BackupTask on this instance start.
                Monitor.Exit(this.backupLock);
            }
        }

        /// <summary>
        /// 判断是否可以备份数据
        /// </summary>
        /// <returns> <c>True:</c> 可以备份,<c>False:</c> 不可以备份 </returns>
        private bool CanBackup(SetupConfiguration setupConfig, TransferConfiguration transferConfig)
        {
            //判断导出数据时间间隔是否达到配置的时间间隔
            if (string.IsNullOrEmpty(setupConfig.OptionTime))
            {
                // With no recorded time the interval check is skipped and a backup is allowed.
                return true;
            }

            var optionTimeSpan = new TimeSpan();
            var optionDateTime = DateTime.Now;
            // If parsing fails, optionDateTime becomes DateTime.MinValue, so the elapsed time is
            // huge and the backup is allowed.
            DateTime.TryParse(setupConfig.OptionTime, out optionDateTime);
            var nowTimeSpan = DateTime.Now - optionDateTime;
            // If parsing fails, optionTimeSpan stays zero, so any positive elapsed time passes.
            // Example: time 08:00 and interval 1.00:00:00; at 09:00 the next day the elapsed 25h
            // is more than 24h and the backup runs, but at 07:00 the next day 23h does not.
            TimeSpan.TryParse(transferConfig.Interval, out optionTimeSpan);
            // The comparison is strict, so an elapsed time exactly equal to the interval is
            // refused.
            if (nowTimeSpan > optionTimeSpan)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 打包数据文件,返回压缩文件路径
        /// </summary>
        /// <param name="packFile">打包文件路径</param>
        /// <param name="input">打包的源目录</param>
        private string PackFile(string packFile, string input)
        {
            try
            {
                //清理旧的压缩文件
                if (File.Exists(packFile))
                {
                    // Removes the plain-named zip left by an earlier run, since ZipFile.Create
                    // would otherwise write over a stale file.
                    File.Delete(packFile);
                }

                //合并csv文件
                DirectoryInfo dir = new DirectoryInfo(input);
                // Any BusinessException thrown in this try is caught below and wrapped again, so
                // callers always see the outer packing message.
                if (!dir.Exists)
                {
                    LoggerHelper.Warn("文件合并打包失败，未查找到导出文件！");
                    throw new BusinessException(ReturnCode.UNDEFINED, "文件合并打包失败，未查找到导出文件！");
                }
                //库目录
                DirectoryInfo[] listDirectories = dir.GetDirectories();
                //表名文件
                Dictionary<string, List<string>> tables = new Dictionary<string, List<string>>();
                DirectoryInfo mainDirectory = null;//主目录
                int maxFileLength = -1;//最多文件的目录
                // Picks the database directory with the most files as the reference set of table
                // names; on a tie the first one found wins. Example: A holds 5 CSVs and B holds 3,
                // so A's names are used. Only names present in this directory are merged.
                for (int i = 0; i < listDirectories.Length; i++)
                {
                    int fileLength = listDirectories[i].GetFiles().Length;
                    if (fileLength > maxFileLength)
                    {
                        mainDirectory = listDirectories[i];
                        maxFileLength = fileLength;
                    }
                }
                // Null only when CSV has no subdirectories, meaning no database was exported.
                if (mainDirectory == null)
                {
                    LoggerHelper.Warn("文件合并打包失败，未查找到导出文件！");
                    throw new BusinessException(ReturnCode.UNDEFINED, "文件合并打包失败，未查找到导出文件！");
                }

                foreach (FileInfo file in mainDirectory.GetFiles())
                {
                    string fileName = file.Name;
                    List<string> tableFilePath = new List<string>();
                    // Collects the full path of every same-named file across all database
                    // directories, the reference one included.
                    foreach (DirectoryInfo item in listDirectories)
                    {
                        foreach (FileInfo tableFile in item.GetFiles())
                        {
                            string name = tableFile.Name;
                            if (name == fileName)
                            {
                                tableFilePath.Add(tableFile.FullName);
                            }
                        }
                    }

                    if (tableFilePath.Count > 0)
                    {
                        tables.Add(fileName, tableFilePath);
                    }
                }

                foreach (KeyValuePair<string, List<string>> item in tables)
                {
                    // Writes CSV/<table>.csv from all databases with a single header. Example:
                    // A/orders.csv has a header and 2 rows, B/orders.csv a header and 3 rows,
                    // giving a header and 5 rows before duplicate lines are dropped.
                    this.CombineFileFromEachLine(item.Value, Path.Combine(input, item.Key), null);
                    //合并csv文件并去重
                    this.FileRemoveDuplicates(Path.Combine(input, item.Key), null);
                }

                // Removes the per-database directories so that only the merged top-level files
                // remain; Directory.GetFiles below is not recursive.
                foreach (DirectoryInfo item in listDirectories)
                {
                    item.Delete(true);
                }

                // Entries are added flat under their bare file names and written only when
                // CommitUpdate runs.
                using (ZipFile zip = ZipFile.Create(packFile))
                {
                    zip.BeginUpdate();
                    string[] listFiles = Directory.GetFiles(input);
                    foreach (string fileName in listFiles)
                    {
                        zip.Add(fileName, Path.GetFileName(fileName));
                    }

                    zip.CommitUpdate();
                }

                if (File.Exists(packFile))
                {
                    //最后压缩文件计算hash 并修改文件名
                    string name = AppHelper.ComputeHash(packFile);
                    if (string.IsNullOrEmpty(name))
                    {
                        //失败时打印日志
                        LoggerHelper.Error(string.Format("文件 {0} hash校验失败！\r\n", Path.GetFileName(packFile)));
                        //清除文件
                        File.Delete(packFile);
                        return string.Empty;
                    }

                    // The new name is <hash>_<database>.zip in the same ZIP directory.
                    var newFileName = Path.Combine(Path.GetDirectoryName(packFile), name + "_" + Path.GetFileName(packFile));

                    // A zip with the same content from an earlier run is removed first, because
                    // File.Move throws when the destination exists.
                    if (File.Exists(newFileName))
                    {
                        File.Delete(newFileName);
                    }

                    File.Move(packFile, newFileName);
                    packFile = newFileName;
                }

            }
            catch (Exception ex)
            {
                LoggerHelper.Warn("打包文件失败，失败内容：\r\n", ex);
                // The original exception is kept as the inner exception.
                throw new BusinessException(ReturnCode.UNDEFINED, "文件合并打包失败！", ex);
            }
            finally
            {
                //清除csv数据文件,保留压缩文件
                if (Directory.Exists(input))
                {
                    // Runs on success and on failure, so CSV data never survives a packing
                    // attempt; only the zip is kept.
                    Directory.Delete(input, true);
                }
            }

            // If the zip did not appear, the unrenamed path is returned, and the caller's
            // File.Exists check catches it.
            return packFile;
        }

        /// <summary>
        /// md5加密
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string GenerateMd5(string name)
        {
            var nameByte = Encoding.UTF8.GetBytes(name);
            using (MD5 md5 = MD5.Create())
            {
                nameByte = md5.ComputeHash(nameByte);
                return BitConverter.ToString(nameByte).Replace("-", string.Empty);
            }
        }

        private bool OutputFiles(Dictionary<string, string> commands, string connection)
        {
            bool result = true;
            foreach (var item in commands)
            {
                var file = Path.Combine(CsvOutput, item.Key + ".csv");
                result &= this.ExportFiles(item.Key, item.Value, connection, file);
            }

            return result;
        }

        /// <summary>
        /// Every script runs even after one fails, because ExportFiles is called before &amp;=
        /// combines the results. Example: of three scripts the second fails; all three still run
        /// and false is returned.
        /// </summary>
        private bool OutputFiles(Dictionary<string, string> commands, string connection, string dir)
        {
            bool result = true;
            foreach (var item in commands)
            {
                // An empty dir writes straight into the CSV root; BackupTask passes the database
                // name, giving CSV/<database>/<script>.csv.
                var csvDir = string.IsNullOrEmpty(dir) ? CsvOutput : Path.Combine(CsvOutput, dir);
                if (!Directory.Exists(csvDir))
                {
                    Directory.CreateDirectory(csvDir);
                }

                var file = Path.Combine(csvDir, item.Key + ".csv");
                result &= this.ExportFiles(item.Key, item.Value, connection, file);
            }

            return result;
        }

        /// <summary>
        /// Loads the whole result set into memory, closes the connection, and only then writes the
        /// CSV, so a query failure leaves no file for that script.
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
                    // Five minutes, which is 300 seconds, per script.
                    command.CommandTimeout =(int)TimeSpan.FromMinutes(5).TotalSeconds;
                    command.CommandText = commandText;
                 
                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                    adapter.Fill(dt);
                }
            }
            catch (Exception ex)
            {
                // The failing script text is logged with the exception; the caller sees only
                // false.
                LoggerHelper.Error(string.Format("导出{0}失败,失败脚本:\r\n{1},失败内容:\r\n", name, commandText), ex);
                return false;
            }

            return this.SaveFile(dt, csvFileName);
        }

        private bool SaveFile(DataTable dt, string fileName)
        {
            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        // Header names are joined with commas without quoting.
                        string tmpstr = "";

                        for (int i = 0; i < dt.Columns.Count; i++)
                        {
                            tmpstr += dt.Columns[i].ColumnName;
                            if (i < dt.Columns.Count - 1)
                            {
                                tmpstr += ",";
                            }
                        }

                        sw.WriteLine(tmpstr);
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            tmpstr = "";
                            for (int j = 0; j < dt.Columns.Count; j++)
                            {
                                // Commas inside values become full-width commas, so every row
                                // keeps the same number of fields as the header. A value with a
                                // quote or a line break is quoted, with its quotes doubled.
                                string value = dt.Rows[i][j].ToString().Replace(",", "，");
                                // DBNull values become empty strings through ToString. Example:
                                // the value a"b is written as "a""b".
                                if (value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                                {
                                    value = "\"" + value.Replace("\"", "\"\"") + "\"";
                                }
                                tmpstr += value;
                                if (j < dt.Columns.Count - 1)
                                {
                                    tmpstr += ",";
                                }
                            }

                            sw.WriteLine(tmpstr);
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                // Any write failure is reported only as false, which OutputFiles folds into its
                // result.
                return false;
            }
        }

        /// <summary>
        /// Creating a directory that exists is skipped, so this can be called before every run.
        /// </summary>
        private void Initialize()
        {
            if (!Directory.Exists(CsvOutput))
            {
                Directory.CreateDirectory(CsvOutput);
            }

            if (!Directory.Exists(ZipOutput))
            {
                Directory.CreateDirectory(ZipOutput);
            }
        }

        /// <summary>
        /// With no arguments it reloads the setup and uploads every .zip left in the ZIP directory.
        /// </summary>
        public void XcUpload(SetupConfiguration setupConfig = null, string[] zipFilePathArr = null)
        {
            try
            {
                if (setupConfig == null)
                {
                    setupConfig = XmlConfigurationMapper.Get<SetupConfiguration>();
                }

                TransferConfiguration transferConfig = XmlConfigurationMapper.Get<TransferConfiguration>();
                if (zipFilePathArr == null || zipFilePathArr.Length == 0)
                {
                    zipFilePathArr = Directory.GetFiles(ZipOutput, "*.zip");
                    if (zipFilePathArr.Length == 0)
                    {
                        // Caught by the BusinessException handler below, which sends
                        // UPLOAD_FAILURE and rethrows.
                        throw new BusinessException("没有需要上传的文件！");
                    }
                }

                this.XcUploadToServer(zipFilePathArr, setupConfig, transferConfig);
            }
            catch (BusinessException)
            {
                this.Notify(setupConfig.Company, NotifyStatus.UPLOAD_FAILURE);
                throw;
            }
            catch (Exception ex)
            {
                this.Notify(setupConfig.Company, NotifyStatus.UPLOAD_FAILURE);
                LoggerHelper.Error("上传失败,失败内容:\r\n", ex);
                // Non-business failures are logged and rethrown as a BusinessException with the
                // original as inner exception.
                throw new BusinessException(ReturnCode.UNDEFINED, "上传失败，系统异常！", ex);
            }
        }

        private void XcUploadToServer(string[] zipFiles, SetupConfiguration setupConfig, TransferConfiguration transferConfig)
        {
            if (zipFiles == null || zipFiles.Length == 0)
            {
                throw new BusinessException("没有需要上传的文件！");
            }

            foreach (string zipFilePath in zipFiles)
            {
                // Missing files are skipped with a warning and do not stop the other uploads.
                if (string.IsNullOrEmpty(zipFilePath) || !File.Exists(zipFilePath))
                {
                    LoggerHelper.Warn("数据文件" + zipFilePath + "不存在,跳过上传.");
                    continue;
                }

                // Without a host each file is skipped with only a warning; no failure status is
                // sent.
                if (string.IsNullOrEmpty(transferConfig.Host))
                {
                    LoggerHelper.Warn("尚未配置服务器地址,文件" + zipFilePath + "上传失败！");
                    continue;
                }

                // Stops a path that is already being sent, for example by an earlier XcUpload
                // call, from being sent a second time; the entry is removed in SendComplete.
                lock (this.worklist)
                {
                    if (this.worklist.Contains(zipFilePath))
                    {
                        continue;
                    }

                    this.worklist.Add(zipFilePath);
                }

                UserToken userToken = new UserToken(zipFilePath, transferConfig.Host);
                userToken.SourceType = (int)DataSrcType.Schedule;
                userToken.Company = setupConfig.Company;
                userToken.Mobile = setupConfig.Mobile;
                userToken.Database = setupConfig.Database;
                userToken.Version = setupConfig.Version;
                userToken.Type = "full";
                // SendComplete receives the zip path as sender, which it uses to clear worklist
                // and delete the file.
                ChunkClient client = new ChunkClient
                {
                    SendComplete = this.SendComplete,
                    NotifyComplete = this.NotifyComplete,
                    ProcessNotify = this.ProcessNotify,
                    NotifyFail = this.NotifyFail
                };

                client.Send(userToken);
            }
        }

        private void UploadFiles(SetupConfiguration setupConfig)
        {
            string[] zipFilePathArr = Directory.GetFiles(ZipOutput, "*.zip");
            foreach (string zipFilePath in zipFilePathArr)
            {
                try
                {
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.Headers.Add("TOKEN_COPANY", Convert.ToBase64String(Encoding.UTF8.GetBytes(setupConfig.Company)));
                        webClient.Headers.Add("TOKEN_MOBILE", Convert.ToBase64String(Encoding.UTF8.GetBytes(setupConfig.Mobile)));
                        byte[] bytes = webClient.UploadFile(UploadUrl, zipFilePath);
                        string hr = Encoding.UTF8.GetString(bytes);
                        if ("SUCCESS".Equals(hr, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(zipFilePath);
                        }
                        else
                        {
                            this.Notify(setupConfig.Company, NotifyStatus.UPLOAD_FAILURE);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggerHelper.Warn("文件上传失败，失败内容:\r\n", ex);
                    this.Notify(setupConfig.Company, NotifyStatus.UPLOAD_FAILURE);
                }
            }
        }

        private void GenerateFiles(Dictionary<string, string> commands, SetupConfiguration setupConfig, string dbname)
        {
            try
            {
                if (!Directory.Exists(CsvOutput))
                {
                    Directory.CreateDirectory(CsvOutput);
                }

                // Connects to this database, and uses its name as the CSV subdirectory.
                if (!this.OutputFiles(commands, setupConfig.CreateConnectionString(dbname), dbname))
                {
                    this.Notify(setupConfig.Company, NotifyStatus.PARSE_FAILURE);
                    LoggerHelper.Warn("数据导出失败,请检查脚本是否支持.");
                    throw new BusinessException(ReturnCode.UNDEFINED, "数据导出脚本失败，请检查脚本是否支持.");
                }
            }
            catch (Exception ex)
            {
                // Any failure deletes the whole CSV directory, including files already exported
                // for other databases, so the next run starts from empty.
                if (Directory.Exists(CsvOutput))
                {
                    Directory.Delete(CsvOutput, true);
                }

                // The BusinessException thrown above is wrapped as well, so callers see this
                // message with the cause inside.
                throw new BusinessException(ReturnCode.UNDEFINED, "数据导出脚本失败！", ex);
            }
        }

        /// <summary>
        /// 合并文件
        /// </summary>
        private void CombineFile(List<string> files, string outPath, int eachReadLength = 64 * 1024)
        {
            if (files == null || files.Count == 0)
            {
                return;
            }

            try
            {
                using (FileStream output = new FileStream(outPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    foreach (var item in files)
                    {
                        using (FileStream input = new FileStream(item, FileMode.Open, FileAccess.Read))
                        {
                            int read = 0;
                            if (eachReadLength < input.Length)
                            {
                                byte[] buff = new byte[eachReadLength];
                                long writeLength = 0;
                                while (writeLength <= input.Length - eachReadLength)
                                {
                                    read = input.Read(buff, 0, eachReadLength);
                                    input.Flush();

                                    output.Write(buff, 0, eachReadLength);
                                    output.Flush();
                                    writeLength += read;
                                }

                                var balance = (int)(input.Length - writeLength);
                                if (balance > 0)
                                {
                                    read = input.Read(buff, 0, balance);
                                    input.Flush();
                                    output.Write(buff, 0, balance);
                                    output.Flush();
                                }
                            }
                            else
                            {
                                byte[] buff = new byte[input.Length];
                                input.Read(buff, 0, buff.Length);
                                input.Flush();

                                output.Write(buff, 0, buff.Length);
                                output.Flush();
                            }
                        }

                        //删除文件
                        if (File.Exists(item))
                        {
                            File.Delete(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("合并文件失败！", ex);
                throw;
            }
        }

        /// <summary>
        /// Concatenates text files line by line into outPath and deletes each input after it is
        /// read.
        /// </summary>
        private void CombineFileFromEachLine(List<string> files, string outPath, Encoding encoding = null)
        {
            if (files == null || files.Count == 0)
            {
                return;
            }

            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            try
            {
                // outPath's directory is created if needed, because FileMode.Create needs it to
                // exist.
                string root = Path.GetDirectoryName(outPath);
                DirectoryInfo dir = new DirectoryInfo(root);
                if (!dir.Exists)
                {
                    dir.Create();
                }

                using (FileStream output = new FileStream(outPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    using (StreamWriter sw = new StreamWriter(output, encoding))
                    {
                        //主文件
                        bool write = false;
                        foreach (var item in files)
                        {
                            using (FileStream input = new FileStream(item, FileMode.Open, FileAccess.Read))
                            {
                                using (StreamReader reader = new StreamReader(input, encoding))
                                {
                                    string line;
                                    long lineInx = 0;
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        lineInx++;
                                        if (!(write && lineInx == 1))
                                        {
                                            sw.WriteLine(line);
                                            sw.Flush();
                                        }
                                    }

                                    write = true;
                                }
                            }

                            //删除文件
                            if (File.Exists(item))
                            {
                                File.Delete(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("合并文件失败！", ex);
                throw;
            }
        }

        /// <summary>
        /// Rewrites the file keeping only the first occurrence of each exact line, in the original
        /// order; the header stays on top because it comes first.
        /// </summary>
        private void FileRemoveDuplicates(string path, Encoding encoding = null)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            string newPath = string.Empty;
            try
            {
                string tempName = Guid.NewGuid().ToString();
                tempName = string.Format("{0}{1}", tempName, Path.GetExtension(path));
                // The deduplicated copy goes to a GUID-named file in the same directory and is
                // then copied back over the original.
                newPath = Path.Combine(Path.GetDirectoryName(path), tempName); //temp
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    using (FileStream output = new FileStream(newPath, FileMode.Create, FileAccess.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(output, encoding))
                        {
                            // Holds every distinct line of the file in memory.
                            HashSet<string> existLines = new HashSet<string>();
                            string line;
                            using (StreamReader reader = new StreamReader(input, encoding))
                            {
                                while ((line = reader.ReadLine()) != null)
                                {
                                    if (existLines.Add(line))
                                    {
                                        //去重复
                                        sw.WriteLine(line);
                                        sw.Flush();
                                    }
                                }
                            }
                        }
                    }

                    // FileMoveTo returns an empty string on failure, which is turned into a
                    // BusinessException here.
                    string result = this.FileMoveTo(newPath, path, 64 * 1024);
                    if (string.IsNullOrEmpty(result))
                    {
                        LoggerHelper.Error("文件去重失败！");
                        throw new BusinessException("文件去重失败！");
                    }
                }
            }
            catch (FileNotFoundException fex)
            {
                LoggerHelper.Error("文件：" + path + "不存在或已删除！");
                throw new BusinessException(ReturnCode.UNDEFINED, "文件：" + path + "不存在或已删除！去重失败！", fex);
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("文件去重失败！");
                throw new BusinessException(ReturnCode.UNDEFINED, "文件去重失败！", ex);
            }
            finally
            {
                //删除临时文件
                if (!string.IsNullOrEmpty(newPath) && File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
            }
        }

        /// <summary>
        /// Copies sourcePath over resultPath in chunks and returns resultPath, or an empty string
        /// on any failure. The source is deleted in the finally either way.
        /// </summary>
        private string FileMoveTo(string sourcePath, string resultPath, int eachReadLength = 64 * 1024)
        {
            try
            {
                using (FileStream input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                {
                    using (FileStream output = new FileStream(resultPath, FileMode.Create, FileAccess.Write))
                    {
                        int read = 0;
                        // Example with 64 KB chunks and a 150 KB source: chunks are written at 0
                        // and 64 KB, then the loop stops because 128 KB is past 150-64 = 86 KB,
                        // and the last 22 KB go out as the balance.
                        if (eachReadLength < input.Length)
                        {
                            byte[] buff = new byte[eachReadLength];
                            long writeLength = 0;
                            // Same chunk loop as CombineFile. The output position is kept in step
                            // with the input after each chunk.
                            while (writeLength <= input.Length - eachReadLength)
                            {
                                read = input.Read(buff, 0, eachReadLength);
                                input.Flush();

                                output.Write(buff, 0, eachReadLength);
                                output.Flush();
                                output.Position = input.Position;
                                writeLength += read;
                            }

                            var balance = (int)(input.Length - writeLength);
                            if (balance > 0)
                            {
                                read = input.Read(buff, 0, balance);
                                input.Flush();
                                output.Write(buff, 0, balance);
                                output.Flush();
                            }
                        }
                        else
                        {
                            byte[] buff = new byte[input.Length];
                            input.Read(buff, 0, buff.Length);
                            input.Flush();

                            output.Write(buff, 0, buff.Length);
                            output.Flush();
                        }
                    }
                }

                return resultPath;
            }
            catch (FileNotFoundException)
            {
                LoggerHelper.Error("文件：" + sourcePath + "不存在或已删除！,拷贝到文件：" + resultPath + "失败！");
                return string.Empty;
            }
            catch (Exception)
            {
                LoggerHelper.Error("文件：" + sourcePath + " 拷贝到文件：" + resultPath + "失败！");
                return string.Empty;
            }
            finally
            {
                if (File.Exists(sourcePath))
                {
                    File.Delete(sourcePath);
                }
            }
        }

        private void Notify(string company, NotifyStatus status)
        {
            // Runs on the thread pool and is not awaited, so callers go on at once and a failed
            // request is only logged.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        // The company name is escaped so it fits as a query value.
                        string url = string.Format(NotifyUrl, Uri.EscapeDataString(company), status.ToString());
                        wc.DownloadString(url);
                    }
                }
                catch (Exception ex)
                {
                    LoggerHelper.Warn("通知状态发送错误，错误消息:\r\n", ex);
                }
            }, null);
        }

        /// <summary>
        /// Wired as ChunkClient.SendComplete; the subscribers are told first, then the path is
        /// cleared from worklist and the zip deleted.
        /// </summary>
        private void SendComplete(object sender, EventArgs e)
        {
            if (this.NotifyComplete != null)
            {
                this.NotifyComplete(this, e);
            }

            // A sender that is not a string yields null; removing null from the list and
            // File.Exists(null) both do nothing.
            string zipFile = sender as string;
            lock (this.worklist)
            {
                this.worklist.Remove(zipFile);
            }

            try
            {
                if (File.Exists(zipFile))
                {
                    File.Delete(zipFile);
                }
            }
            catch (Exception ex)
            {
                // A delete failure does not undo the completed upload; the file stays in ZIP and a
                // later XcUpload with no paths would pick it up.
                LoggerHelper.Warn("上传完毕,在移除压缩文件时失败,失败内容:\r\n", ex);
            }
        }

        /// <summary>
        /// Raises NotifyComplete only when a handler is set; sender is forwarded as given.
        /// </summary>
        private void HandleNotifyComplete(object sender, EventArgs args)
        {
            if (this.NotifyComplete != null)
            {
                this.NotifyComplete(sender, args);
            }
        }

        /// <summary>
        /// Same null check for NotifyFail; BackupTask calls it before HandleNotifyComplete on every
        /// failure path.
        /// </summary>
        private void HandleNotifyFail(object sender, EventArgs args)
        {
            if (this.NotifyFail != null)
            {
                this.NotifyFail(sender, args);
            }
        }

        private void HandleProcessNotify(int chunkCount, int chunkIndex)
        {
            if (this.ProcessNotify != null)
            {
                this.ProcessNotify(chunkCount, chunkIndex);
            }
        }
    }
}
