/*
 * Holds one upload request: the local file to send, the server address and the metadata that
 * ChunkClient copies into every data chunk.
 */
using System;

namespace Netty.Chunk
{
    public class UserToken
    {
        /// <summary>构造函数</summary>
        /// <param name="fileName"></param>
        /// <param name="host"></param>
        public UserToken(string fileName, string host)
        {
            // Both arguments are required; an empty string is rejected the same way as null.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("filename");
            }

            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentNullException("host");
            }

            this.FileName = fileName;
            // A host without a colon leaves IPAddress null and Port 0.
            if (host.Contains(":"))
            {
                // Only the first two parts of "host:port" are used. Convert.ToInt32 throws on a
                // non-numeric port, and a host ending in a colon gives an empty port string that
                // also throws.
                var hosts = host.Split(':');
                this.IPAddress = hosts[0];
                this.Port = Convert.ToInt32(hosts[1]);
            }
        }

        /// <summary>文件名称</summary>
        public string FileName { get; set; }

        /// <summary>IP地址</summary>
        public string IPAddress { get; set; }

        /// <summary>负责公司</summary>
        public string Company { get; set; }

        /// <summary>手机号码</summary>
        public string Mobile { get; set; }

        /// <summary>负责人(手机用户/非手机用户)</summary>
        public string Type { get; set; }

        /// <summary>版本</summary>
        public string Version { get; set; }

        /// <summary>数据库</summary>
        public string Database { get; set; }

        /// <summary>端口</summary>
        public int Port { get; set; }

        /// <summary>来源类型(1:固定点供货商, 2:临时供货商)</summary>
        public int SourceType { get; set; }
    }
}
