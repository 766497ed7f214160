/*
 * Runs one job chosen by the first command-line argument. setup, databases, test and pack do their
 * work at once and exit; the other commands hook console callbacks onto a singleton processor,
 * start background work and then wait on Console.ReadLine. Every command except server, pack and
 * an empty one first takes the "SYNOZO.Replication" mutex, so a second such run exits with 1. Any
 * exception from Run is printed and also gives exit code 1.
 */
namespace SYNOZO.Replication
{
    using System;
    using System.Globalization;
    using Netty.Chunk;
    using SYNOZO.Replication.Configuration;
    using SYNOZO.Replication.Core;
    using SYNOZO.Replication.Repository;
    using SYNOZO.Replication.Resource;
    using SYNOZO.Replication.Utility;

    /// <summary>
    /// 程序入口: 每个命令启动一项作业
    /// </summary>
    public class Program
    {
        private const string Usage = "usage: setup <company> <mobile> <authtype> <address> <username> <password> <database> <version> <processtype> | databases | test | export [now] | send | backup [now] | upload <file> | local <file> | update | server <ip:port> | pack <script-dir> <res-file>";

        public static int Main(string[] args)
        {
            // With no arguments the command is empty, which skips the mutex and falls to the
            // default case, so printing usage never blocks on another instance.
            string command = args.Length > 0 ? args[0] : string.Empty;
            // 服务端与打包不占用单实例互斥量
            if (command != "server" && command != "pack" && command != string.Empty && !AppHelper.CheckMutex("SYNOZO.Replication"))
            {
                Console.WriteLine("another instance is running");
                return 1;
            }
            try
            {
                // False means the job already finished on this thread, so there is nothing to wait
                // for and the exit code is 0.
                if (!Run(command, args))
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // A missing argument (IndexOutOfRangeException) or a non-numeric number in setup
                // (FormatException) also lands here, so only the message is printed.
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
            // 作业在后台线程运行,输入一行或输入结束时退出
            Console.ReadLine();
            return 0;
        }

        /// <summary>
        /// 执行命令,返回是否有后台作业需要等待
        /// </summary>
        private static bool Run(string command, string[] args)
        {
            // "now" is read only from the second argument, so "export now" and "backup now" set
            // it.
            bool now = args.Length > 1 && args[1] == "now";
            switch (command)
            {
                case "setup":
                    // setup needs nine values after the command word, in the order shown in Usage;
                    // AuthType and ProcessType are parsed with the invariant culture.
                    SetupConfiguration config = new SetupConfiguration
                    {
                        Company = args[1],
                        Mobile = args[2],
                        AuthType = int.Parse(args[3], CultureInfo.InvariantCulture),
                        Address = args[4],
                        UserName = args[5],
                        Password = args[6],
                        Database = args[7],
                        Version = args[8],
                        ProcessType = int.Parse(args[9], CultureInfo.InvariantCulture)
                    };
                    // The settings are stored before Valid is called, so an invalid set is still
                    // saved and only the printed result reports it.
                    XmlConfigurationMapper.Set(config);
                    Console.WriteLine(config.Valid());
                    return false;
                case "databases":
                    // The connection string comes from the stored setup settings, so setup must
                    // have been run first.
                    foreach (string name in TransferRepository.GetSchema(XmlConfigurationMapper.Get<SetupConfiguration>().CreateConnectionString()))
                    {
                        Console.WriteLine(name);
                    }
                    return false;
                case "test":
                    Console.WriteLine(TransferRepository.Test());
                    return false;
                case "pack":
                    ResourceLoader.Write(args[1], args[2]);
                    return false;
                case "export":
                    // Callbacks are attached before the job starts so that no early notification
                    // is missed.
                    Watch(OutputProcessor.Instance);
                    OutputProcessor.Instance.Backup(now);
                    return true;
                case "send":
                    Watch(OutputProcessor.Instance);
                    OutputProcessor.Instance.XcUpload();
                    return true;
                case "backup":
                    Watch(TransferProcessor.Instance);
                    TransferProcessor.Instance.Backup(now);
                    return true;
                case "upload":
                    Watch(TransferProcessor.Instance);
                    TransferProcessor.Instance.ManualUpload(args[1]);
                    return true;
                case "local":
                    Watch(TransferProcessor.Instance);
                    TransferProcessor.Instance.BeginManualUploadByLocalMode(args[1]);
                    return true;
                case "update":
                    // The handler is set before the async call, which may finish at any time after
                    // it starts.
                    UpdateProcessor.Instance.UpgradeCompleteHandler = (success, msg) => Console.WriteLine("upgrade: {0} {1}", success, msg);
                    UpdateProcessor.Instance.UpgradeUpdateToolAsync();
                    return true;
                case "server":
                    ChunkServer server = new ChunkServer();
                    server.TransferStart = (sender, e) => Console.WriteLine("start: " + e.Chunk.FileName);
                    server.TransferSuccess = (sender, e) => Console.WriteLine("received: " + e.Chunk.FileName);
                    server.Start(args[1]);
                    return true;
                default:
                    Console.WriteLine(Usage);
                    return false;
            }
        }

        private static void Watch(OutputProcessor processor)
        {
            processor.NotifyComplete = OnComplete;
            processor.NotifyFail = OnFail;
            processor.ProcessNotify = OnProcess;
        }

        private static void Watch(TransferProcessor processor)
        {
            // Besides the three callbacks shared with the OutputProcessor overload, transfer jobs
            // also print tips and the hash of the compressed file.
            processor.NotifyComplete = OnComplete;
            processor.NotifyFail = OnFail;
            processor.ProcessNotify = OnProcess;
            processor.TipHandler = tip => Console.WriteLine("tip: " + tip);
            processor.CompressedFileHashHandler = hash => Console.WriteLine("hash: " + hash);
        }

        private static void OnComplete(object sender, EventArgs e)
        {
            Console.WriteLine("complete");
        }

        private static void OnFail(object sender, EventArgs e)
        {
            // 发送者为字符串时即为失败信息
            string text = sender as string;
            // A string sender is the failure text with trailing whitespace removed; for example
            // "disk full\r\n" prints "fail: disk full". Any other sender prints just "fail".
            Console.WriteLine(text == null ? "fail" : "fail: " + text.TrimEnd());
        }

        private static void OnProcess(int chunkCount, int chunkIndex)
        {
            // The index comes first, so chunk 3 of 10 prints "progress: 3/10".
            Console.WriteLine("progress: {0}/{1}", chunkIndex, chunkCount);
        }
    }
}
