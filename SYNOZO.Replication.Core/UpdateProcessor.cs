/*
 * Keeps a separate update tool up to date: it asks a configured server whether a newer tool
 * exists, downloads the zip package it points to, stops the running tool process and unpacks the
 * package over the tool's directory. Work runs on a thread-pool thread started by
 * UpgradeUpdateToolAsync, and every outcome is reported through UpgradeCompleteHandler, which must
 * be set before the call to receive results. Check, Deploy and ExpandPackage each report their own
 * failures, so the coordinating method reports only success. The tool directory is looked up again
 * on every access to UpdateToolBaseDirPath rather than cached.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using SYNOZO.Replication.Utility;

namespace SYNOZO.Replication.Core
{
    /// <summary>
    /// Callers normally use the shared Instance; the public constructor still allows separate
    /// instances, each reading the configuration on its own.
    /// </summary>
    public class UpdateProcessor
    {
        public delegate void UpgradeCompleteDelegate(bool success, string msg);

        /// <summary>
        /// 单例
        /// </summary>
        private static UpdateProcessor instance;

        /// <summary>
        /// Base URL from the "serverurl" app setting; the version-check path and query are appended
        /// to it, so it should carry no trailing slash. It is null when the key is absent, which
        /// Check treats the same as empty.
        /// </summary>
        private readonly string CheckServer;

        /// <summary>
        /// The file name is used to locate the tool on disk, while the extension-less name below is
        /// matched against running process names.
        /// </summary>
        private readonly string UpdateToolName = "Repupd.exe";
        private readonly string UpdateToolProcessName = "Repupd";

        /// <summary>
        /// UpdateProcessor构造类
        /// </summary>
        public UpdateProcessor()
        {
            try
            {
                this.CheckServer = ConfigurationManager.AppSettings["serverurl"];
            }
            catch (Exception)
            {
                this.CheckServer = string.Empty;
            }
        }

        /// <summary>
        ///  单例
        /// </summary>
        public static UpdateProcessor Instance
        {
            // Double initialisation is prevented by the lock; lockObject is a static field, so it
            // is already initialised before the first access even though it is declared later.
            get
            {
                lock (lockObject)
                {
                    if (instance == null)
                    {
                        instance = new UpdateProcessor();
                    }
                }
                return instance;
            }
        }

        private static object lockObject = new object();

        /// <summary>
        /// 获取升级包的基础路径
        /// </summary>
        public string UpdateToolBaseDirPath
        {
            get
            {
                // Every subdirectory of the application base is searched and the first directory
                // holding the tool wins; if none holds it, or the search throws, the fallback is
                // an "update" subfolder that may not exist yet.
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                try
                {
                    DirectoryInfo baseDir = new DirectoryInfo(basePath);
                    FileInfo[] fs = baseDir.GetFiles(UpdateToolName, SearchOption.AllDirectories);
                    if (fs.Length == 0)
                    {
                        return Path.Combine(basePath, "update");
                    }
                    else
                    {
                        var file = fs[0];
                        return file.DirectoryName;
                    }
                }
                catch (Exception)
                {
                    //获取升级包路径异常
                    return Path.Combine(basePath, "update");
                }
            }
        }

        public void UpgradeUpdateToolAsync()
        {
            // Returns at once; the result arrives later through UpgradeCompleteHandler on a pool
            // thread.
            ThreadPool.QueueUserWorkItem(state => { UpgradeUpdateTool(); });
        }

        public UpgradeCompleteDelegate UpgradeCompleteHandler { get; set; }

        /// <summary>
        /// 升级前置服务
        /// </summary>
        private void UpgradeUpdateTool()
        {
            //是否升级成功
            bool isUpgradeSuccess = false;
            //检查更新包
            string resource = Check(out isUpgradeSuccess);
            // An empty resource with success means the server has no newer package, which still
            // counts as a completed upgrade. When Check or Deploy fail, they have already raised
            // the failure callback, so nothing is raised here.
            if (isUpgradeSuccess)
            {
                if (!String.IsNullOrEmpty(resource))
                {
                    //部署更新包
                    bool result = Deploy(resource);
                    if (result)
                    {
                        this.HandleUpgradeComplete(true, String.Empty);
                    }
                }
                else
                {
                    this.HandleUpgradeComplete(true, String.Empty);
                }
            }
        }

        /// <summary>
        /// 连接WebService检查是否存在更新包
        /// 返回值：空-表示没有更新包，否则表示更新包的下载地址
        /// </summary>
        /// <returns></returns>
        private string Check(out bool succ)
        {
            if (string.IsNullOrEmpty(this.CheckServer))
            {
                LoggerHelper.Error("校验升级程序版本失败，未读取到版本检查配置！\r\n");
                this.HandleUpgradeComplete(false, "校验升级程序失败，读取版本检查配置错误！");
                succ = false;
                return string.Empty;
            }

            //检查更新工具版本
            try
            {
                string resource = string.Empty;
                string error = "[error]";

                string updatetoolpath = Path.Combine(this.UpdateToolBaseDirPath, this.UpdateToolName);
                if (!File.Exists(updatetoolpath))
                {
                    //不存在
                    using (WebClient wc = new WebClient())
                    {
                        resource = wc.DownloadString(string.Format("{0}/api/replication/checkupdatetoolversion?version=-1", this.CheckServer));
                    }
                }
                else
                {
                    FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(updatetoolpath);

                    //存在，检查更新包
                    using (WebClient wc = new WebClient())
                    {
                        resource = wc.DownloadString(string.Format("{0}/api/replication/checkupdatetoolversion?version={1}", this.CheckServer, fileInfo.FileVersion));
                    }
                }
                if (!string.IsNullOrEmpty(resource))
                {
                    // The server answer may arrive as a JSON-quoted string, so quotes are stripped
                    // before comparing it with the "[error]" marker or using it as a download URL.
                    resource = resource.Replace("\"", string.Empty);
                }
                if (resource.Equals(error))
                {
                    LoggerHelper.Error(string.Format("校验升级程序版本失败,服务器返回信息：{0}！\r\n", error));
                    this.HandleUpgradeComplete(false, "校验升级程序失败！连接服务器错误！");
                    succ = false;
                    return string.Empty;
                }
                succ = true;
                return resource;
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("校验升级程序版本失败，信息：\r\n", ex);
                this.HandleUpgradeComplete(false, "校验升级程序失败！");
                succ = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// 部署更新包,下载并解压缩
        /// </summary>
        /// <returns>部署结果:true-success,false-failure</returns>
        private bool Deploy(string resource)
        {
            // Only an absolute, well-formed URL is downloaded; anything else returned by the
            // server ends the upgrade as a failure.
            if (!Uri.IsWellFormedUriString(resource, UriKind.Absolute))
            {
                LoggerHelper.Error(string.Format("校验升级程序版本失败，Url：{0} 不合法！\r\n", resource));
                this.HandleUpgradeComplete(false, "校验升级程序失败，升级地址错误！");
                return false;
            }
            //构造升级包的本地保存目录
            string destFileName = Path.Combine(this.UpdateToolBaseDirPath, string.Format("{0}.zip", DateTime.Now.Ticks));

            try
            {
                // Needed when the fallback "update" folder was chosen and has not been created
                // yet, otherwise DownloadFile cannot write the zip.
                if (!Directory.Exists(this.UpdateToolBaseDirPath))
                {
                    Directory.CreateDirectory(this.UpdateToolBaseDirPath);
                }

                //下载文件
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(resource, destFileName);
                }

                //下载文件结果
                if (!File.Exists(destFileName))
                {
                    LoggerHelper.Error("校验升级程序版本失败，下载升级程序失败！");
                    this.HandleUpgradeComplete(false, "校验升级程序失败！");
                    return false;
                }

                //下载文件成功,终止升级线程的进程
                this.KillUpdateTool();

                //下载文件成功，解压缩到工具目录
                return ExpandPackage(destFileName);
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("校验升级程序版本失败，信息：\r\n", ex);
                this.HandleUpgradeComplete(false, "校验升级程序失败！");
                return false;
            }
            finally
            {
                try
                {
                    // The downloaded zip is removed on every path, success or failure; an error
                    // during removal is ignored so it cannot replace the method's result.
                    if (File.Exists(destFileName))
                    {
                        File.Delete(destFileName);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// kill掉升级进程
        /// </summary>
        private void KillUpdateTool()
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                // Matching ignores case and stops after the first match, so only one process with
                // that name is stopped; waiting for exit ensures it has ended before extraction
                // begins.
                if (process.ProcessName.Equals(this.UpdateToolProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill();
                    process.WaitForExit();
                    break;
                }
            }
        }

        /// <summary>
        /// 解压缩更新包
        /// </summary>
        /// <param name="fileName">更新包地址</param>
        private bool ExpandPackage(string fileName)
        {
            string baseDir = this.UpdateToolBaseDirPath;
            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                using (ZipInputStream zipInputStream = new ZipInputStream(fs))
                {
                    ZipEntry zipEntry = null;
                    // Entries are read in stream order, and each Read below returns only the bytes
                    // of the current entry until it returns 0.
                    while ((zipEntry = zipInputStream.GetNextEntry()) != null)
                    {
                        if (zipEntry.IsDirectory)
                        {
                            //目录
                            string dir = ResolveEntryPath(baseDir, zipEntry.Name);
                            if (!Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }
                        }
                        else if (zipEntry.IsFile)
                        {
                            //文件
                            string destPath = ResolveEntryPath(baseDir, zipEntry.Name);
                            // Parent folders are created for files too, because a zip may list a
                            // file without a separate directory entry for its folder.
                            if (!Directory.Exists(Path.GetDirectoryName(destPath)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                            }

                            // File.Create overwrites an existing file, which is how the old tool
                            // files are replaced.
                            using (FileStream fileStream = File.Create(destPath))
                            {
                                int readSize = 4096;
                                byte[] datas = new byte[4096];

                                while (true)
                                {
                                    readSize = zipInputStream.Read(datas, 0, datas.Length);
                                    if (readSize <= 0)
                                    {
                                        break;
                                    }

                                    fileStream.Write(datas, 0, readSize);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LoggerHelper.Error("校验升级程序版本失败，信息：\r\n", ex);
                this.HandleUpgradeComplete(false, "校验升级程序失败！");
                return false;
            }
        }

        private static string ResolveEntryPath(string baseDir, string entryName)
        {
            string fullBase = Path.GetFullPath(baseDir);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(fullBase, entryName));
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(string.Format("Zip entry {0} is outside the target directory.", entryName));
            }
            return fullPath;
        }

        private void HandleUpgradeComplete(bool success, string msg)
        {
            // With no handler attached, results are silently dropped; when started via
            // UpgradeUpdateToolAsync, the handler runs on the pool thread, not the caller's.
            if (this.UpgradeCompleteHandler != null)
            {
                this.UpgradeCompleteHandler(success, msg);
            }
        }
    }
}
