/*
 * Packs the .sql files found in a directory's subdirectories into one encrypted package file, and
 * reads such a package back into nested dictionaries. Write serializes folder names, then each
 * folder's file entries, with BinaryWriter; it then passes the bytes through Encrypt and saves
 * them. Load reverses this: WrapStream reads the stream fully and decrypts it, and a BinaryReader
 * then walks the same layout. Both sides share one layout: an 8-byte DES key, an 8-byte IV, then
 * the ciphertext.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SYNOZO.Replication.Resource
{
    public class ResourceLoader
    {
        #region 静态字段
        /// <summary>
        /// One shared generator supplies the random key and IV for every Encrypt call.
        /// </summary>
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        #endregion
        #region 数据加载方法
        /// <summary>
        /// 从指定的数据流中加载数据
        /// </summary>
        /// <param name="stream">数据流</param>
        /// <returns>返回所有的加载的文件数据</returns>
        public static Dictionary<string, Dictionary<string, string>> Load(Stream stream)
        {
            Dictionary<string, Dictionary<string, string>> keyValues = new Dictionary<string, Dictionary<string, string>>();
            using (BinaryReader br = new BinaryReader(WrapStream(stream)))
            {
                // Layout: an Int32 folder count, all folder names, then one section per folder in
                // the same order, so every name must be read before any section.
                Int32 size = br.ReadInt32();
                List<String> names = new List<String>();
                for (Int32 i = 0; i < size; i++)
                {
                    String name = br.ReadString();
                    names.Add(name);
                }
                foreach (String name in names)
                {
                    Dictionary<string, string> keyValue = new Dictionary<String, String>();
                    // A duplicate folder name replaces the earlier dictionary, but its section is
                    // still read, which keeps the reader aligned; a duplicate file name within a
                    // folder keeps the last script.
                    keyValues[name] = keyValue;
                    Int32 count = br.ReadInt32();
                    for (Int32 j = 0; j < count; j++)
                    {
                        String uniqueName = br.ReadString();
                        String script = br.ReadString();
                        keyValue[uniqueName] = script;
                    }
                }
            }
            return keyValues;
        }
        #endregion
        #region 数据写入方法
        /// <summary>
        /// 将指定目录下的资源文件写入到制定的包
        /// </summary>
        /// <param name="path">资源目录</param>
        /// <param name="savePath">包保存路径</param>
        public static void Write(String path, String savePath)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    DirectoryInfo di = new DirectoryInfo(path);
                    // The folder order returned here fixes the order of both the name list and the
                    // sections, which Load depends on.
                    DirectoryInfo[] dis = di.GetDirectories();
                    bw.Write(dis.Length);
                    foreach (DirectoryInfo d in dis)
                    {
                        bw.Write(d.Name);
                    }
                    foreach (DirectoryInfo d in dis)
                    {
                        String[] files = Directory.GetFiles(d.FullName, "*.sql");
                        // A folder with no .sql files still writes a count of 0, so Load reads an
                        // empty section for it.
                        bw.Write(files.Length);
                        foreach (String fn in files)
                        {
                            // The key is the file name without its extension, so "init.sql" is
                            // stored as "init".
                            bw.Write(Path.GetFileNameWithoutExtension(fn));
                            bw.Write(File.ReadAllText(fn));
                        }
                    }
                    byte[] content = ms.ToArray();
                    // Encryption covers the whole serialized buffer, so a package can only be read
                    // after Decrypt.
                    content = Encrypt(content);
                    File.WriteAllBytes(savePath, content);
                }
            }
        }
        #endregion
        #region 助手方法
        private static Stream WrapStream(Stream stream)
        {
            // The whole input is copied in 1024-byte chunks until Read returns 0. It is then
            // decrypted in one pass, because the 16-byte key and IV header must be split off
            // first.
            using (MemoryStream reader = new MemoryStream())
            {
                byte[] buffer = new byte[1024];
                int cnt = 0;
                while ((cnt = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    reader.Write(buffer, 0, cnt);
                }
                byte[] content = Decrypt(reader.ToArray());
                // The caller's stream is left open; the returned MemoryStream starts at position 0
                // and is disposed by Load's BinaryReader.
                return new MemoryStream(content);
            }
        }
        #endregion
        #region 加解密方法
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="content">数据内容</param>
        /// <returns>返回加密后的数据</returns>
        public static byte[] Encrypt(byte[] content)
        {
            byte[] key = GenerateKey(8);
            byte[] iv = GenerateKey(8);
            byte[] retVal = OnEncrypt(content, key, iv);
            // Output is key + IV + ciphertext. For example, 20 bytes of input pad to 24 under
            // DES's default PKCS7 padding, giving 8 + 8 + 24 = 40 bytes.
            byte[] entry = new byte[key.Length + iv.Length + retVal.Length];
            Buffer.BlockCopy(key, 0, entry, 0, key.Length);
            Buffer.BlockCopy(iv, 0, entry, key.Length, iv.Length);
            Buffer.BlockCopy(retVal, 0, entry, key.Length + iv.Length, retVal.Length);
            return entry;
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="content">加密数据</param>
        /// <returns>返回原始数据内容</returns>
        public static byte[] Decrypt(byte[] content)
        {
            // Input shorter than 16 bytes makes these copies or the array allocation below throw.
            byte[] key = GenerateKey(content, 0, 8);
            byte[] iv = GenerateKey(content, key.Length, 8);
            byte[] retVal = new byte[content.Length - key.Length - iv.Length];
            Buffer.BlockCopy(content, key.Length + iv.Length, retVal, 0, retVal.Length);
            retVal = OnDecrypt(retVal, key, iv);
            return retVal;
        }

        /// <summary>
        /// 提取密码键
        /// </summary>
        /// <param name="buffer">缓存数据</param>
        /// <param name="pos">起始偏移量</param>
        /// <param name="size">数据长度</param>
        /// <returns>数据字节</returns>
        private static byte[] GenerateKey(byte[] buffer, Int32 pos, Int32 size)
        {
            byte[] key = new byte[size];
            // Copies exactly size bytes starting at pos; BlockCopy throws if the buffer ends too
            // soon.
            Buffer.BlockCopy(buffer, pos, key, 0, key.Length);
            return key;
        }

        /// <summary>
        /// 生成密码键
        /// </summary>
        /// <param name="size">大小</param>
        /// <returns>返回密码键</returns>
        private static byte[] GenerateKey(Int32 size)
        {
            byte[] retVal = new byte[size];
            random.GetBytes(retVal);
            return retVal;
        }

        /// <summary>
        /// 进行数据加密
        /// </summary>
        /// <param name="buffer">数据缓冲区</param>
        /// <param name="key">密钥</param>
        /// <param name="iv">向量</param>
        /// <returns>返回加密后的数据流</returns>
        private static byte[] OnEncrypt(byte[] buffer, byte[] key, byte[] iv)
        {
            using (DES des = DES.Create())
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, iv), CryptoStreamMode.Write))
                    {
                        cs.Write(buffer, 0, buffer.Length);
                        // FlushFinalBlock writes the padded last block; without it the ciphertext
                        // would be cut short. ToArray runs before the using blocks dispose the
                        // streams.
                        cs.FlushFinalBlock();
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// 进行数据解密
        /// </summary>
        /// <param name="buffer">数据缓冲</param>
        /// <param name="key">密钥</param>
        /// <param name="iv">向量</param>
        /// <returns>返回解码后的数据</returns>
        private static byte[] OnDecrypt(byte[] buffer, byte[] key, byte[] iv)
        {
            using (DES des = DES.Create())
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, iv), CryptoStreamMode.Write))
                    {
                        cs.Write(buffer, 0, buffer.Length);
                        // Finalizing removes the padding; a wrong key or damaged data can fail
                        // here with a CryptographicException.
                        cs.FlushFinalBlock();
                        return ms.ToArray();
                    }
                }
            }
        }
        #endregion
    }
}
