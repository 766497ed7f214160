/*
 * Helpers for process-level checks and file hashing. A named mutex or a scan of running process
 * names tells whether another copy of the program is running, and a file's bytes are reduced to a
 * lowercase hex MD5 string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
namespace SYNOZO.Replication.Utility
{
    public class AppHelper
    {
        /// <summary>单实例互斥量, 保持引用直到进程结束</summary>
        private static Mutex mutex;

        public static bool CheckMutex(string name)
        {
            bool ret;
            // With initiallyOwned true, ret comes back true only when this call created the mutex,
            // so the calling thread then owns it; false means the name already existed.
            mutex = new Mutex(true, name, out ret);
            return ret;
        }
        public static bool ProgramStart()
        {
            int num = 0;
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                if (p.ProcessName == Process.GetCurrentProcess().ProcessName)
                {
                    num++;
                }
            }
            // The current process matches itself, so one match means it is alone and two or more
            // mean another instance is running.
            return num > 1;
        }
        public static string ComputeHash(string fileName)
        {
            StringBuilder ret = new StringBuilder();
            try
            {
                using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    MD5 md = new MD5CryptoServiceProvider();
                    byte[] val = md.ComputeHash(fileStream);
                    for (int i = 0; i < val.Length; i++)
                    {
                        // Each of the 16 hash bytes becomes two lowercase hex digits, giving 32
                        // characters.
                        ret.Append(val[i].ToString("x2"));
                    }
                }
            }
            catch (Exception e)
            {
                LoggerHelper.Error($"文件{Path.GetFileName(fileName)}计算hash值失败！失败内容：\r\n", e);
            }
            // After a failure nothing was appended, so the result is an empty string.
            return ret.ToString();
        }
    }
}
