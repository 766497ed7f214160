/*
 * Loads and saves settings objects as XML files whose location comes from an XmlConfig attribute
 * on the type, with DES wrapping of the bytes when the type also carries XmlEncrypt. Get reads the
 * file, decrypts if the type is marked, and deserializes. Set serializes, encrypts if marked, and
 * writes, creating the folder first. Both share one XmlSerializer cache keyed by type. Encrypted
 * files carry their own key and IV in the first 16 bytes, so Decrypt only understands the layout
 * that Encrypt produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SYNOZO.Replication.Utility
{
    /// <summary>
    /// xml配置文件
    /// </summary>
    public static class XmlConfigurationMapper
    {

        static readonly System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create();
        /// <summary>
        /// Each type's serializer is built once and then reused for the life of the process.
        /// </summary>
        static readonly Dictionary<Type, XmlSerializer> _cache = new Dictionary<Type, XmlSerializer>();
        /// <summary>  
        /// 从配置文件获取泛型实例  
        /// </summary>  
        /// <typeparam name="T"></typeparam>  
        /// <returns></returns>  
        public static T Get<T>() where T : new()
        {
            var type = typeof(T);
            if (!type.IsDefined(typeof(XmlConfigAttribute), true))
                return default(T) != null ? default(T) : new T(); //如果没有定义  XmlConfigAttribute 就返回当前类型的默认值  
            // The lookup includes inherited attributes, so a base class marked with XmlConfig
            // gives its file path to derived types.
            var attr = (type.GetCustomAttributes(typeof(XmlConfigAttribute), true)[0] as XmlConfigAttribute);
            var path = attr.GetConfigFile();

            // A missing file is not an error: the caller gets the same fallback as for an unmarked
            // type, so Get works before any Set has written the file.
            if (!File.Exists(path))
                return default(T) != null ? default(T) : new T();//如果文件不存在，就返回默认值  
            var buffer = File.ReadAllBytes(path);
            if (type.IsDefined(typeof(XmlEncryptAttribute), true))//如果标记了加密属性  
            {
                buffer = Decrypt(buffer);
            }
            // A malformed or wrongly decrypted file makes the deserializer throw, and nothing here
            // catches it.
            var data = Deserialize(buffer, type);
            return (T)data;

        }
        /// <summary>  
        /// 将提供的泛型对象输出到配置文件中（要求对象必须被XmlConfigAttribute属性标记）  
        /// </summary>  
        /// <typeparam name="T"></typeparam>  
        /// <param name="config"></param>  
        public static void Set<T>(T config)
        {
            var type = typeof(T);//获取泛型的类型信息  
            // Unmarked types are not saved and no error is raised, matching Get, which returns
            // defaults for them.
            if (!type.IsDefined(typeof(XmlConfigAttribute), true))
                return;//如果没有定义  XmlConfigAttribute 就直接返回  
            var attr = (type.GetCustomAttributes(typeof(XmlConfigAttribute), true)[0] as XmlConfigAttribute);
            var path = attr.GetConfigFile();
            var dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);//创建配置文件目录  
            }
            // A null config yields an empty byte array, so the file is written empty or, if
            // encrypted, as key, IV and one padding block.
            var buffer = Serialize(config);//序列化为xml  
            if (type.IsDefined(typeof(XmlEncryptAttribute), true))//如果标记了加密属性  
            {
                buffer = Encrypt(buffer);//对文件进行加密  
            }
            File.WriteAllBytes(path, buffer);//将对象信息输出到配置文件中  
        }
        //序列化指定类型的对象  
        private static byte[] Serialize(object obj)
        {
            if (obj == null)
                return new byte[0];
            var serializer = GetSerializer(obj.GetType());  //获取该类型的序列化对象  
            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, obj);//将对象序列化到内存流中  
                return ms.ToArray(); //返回内存流的所有数据  
            }

        }
        //反序列化指定类型的文本数据  
        private static object Deserialize(byte[] buffer, Type targetType)
        {
            var serializer = GetSerializer(targetType);//获取该类型的序列化对象  
            using (var ms = new MemoryStream(buffer))
            {
                return serializer.Deserialize(ms);//将文件流反序列化为指定类型的对象  
            }
        }
        //获取指定类型的序列化方式  
        private static XmlSerializer GetSerializer(Type targetType)
        {
            XmlSerializer serializer = null;
            if (_cache.ContainsKey(targetType))
            {
                serializer = _cache[targetType];
            }
            else
            {
                serializer = new XmlSerializer(targetType);
                _cache.Add(targetType, serializer);
            }

            return serializer;
        }

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static byte[] Encrypt(byte[] content)
        {
            // A new key and IV are drawn on every call, so saving the same object twice gives
            // different bytes.
            var sk = GenerateKey(8);
            var iv = GenerateKey(8);
            var block = OnEncrypt(content, sk, iv);
            // The layout is key (8) + IV (8) + ciphertext; for example 100 bytes of XML pad to 104
            // under DES's 8-byte blocks, giving a 120-byte file.
            var buffer = new byte[sk.Length + iv.Length + block.Length];
            Buffer.BlockCopy(sk, 0, buffer, 0, sk.Length);
            Buffer.BlockCopy(iv, 0, buffer, sk.Length, iv.Length);
            Buffer.BlockCopy(block, 0, buffer, sk.Length + iv.Length, block.Length);
            return buffer;
        }


        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="content"> 加密的byte串 生成一个byte数组 </param>
        /// <returns></returns>
        public static byte[] Decrypt(byte[] content)
        {
            var sk = GenerateKey(content, 0, 8);
            var iv = GenerateKey(content, sk.Length, 8);
            // Input shorter than the 16-byte prefix gives a negative array length here and throws.
            var source = new byte[content.Length - sk.Length - iv.Length];
            Buffer.BlockCopy(content, sk.Length + iv.Length, source, 0, source.Length);
            var block = OnDecrypt(source, sk, iv);
            return block;
        }

        /// <summary>
        /// Copies size bytes starting at pos; used to read the stored key and IV back from the head
        /// of encrypted content.
        /// </summary>
        private static byte[] GenerateKey(byte[] buffer, int pos, int size)
        {
            var buf = new byte[size];
            Buffer.BlockCopy(buffer, pos, buf, 0, buf.Length);
            return buf;
        }
        private static byte[] GenerateKey(int size)
        {
            var buf = new byte[size];
            random.GetBytes(buf);
            return buf;
        }
        private static byte[] OnEncrypt(byte[] buffer, byte[] key, byte[] iv)
        {
            using (var alg = System.Security.Cryptography.DES.Create())
            {
                using (var ms = new MemoryStream())
                {
                    using (var crypto = new System.Security.Cryptography.CryptoStream(ms, alg.CreateEncryptor(key, iv), System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        crypto.Write(buffer, 0, buffer.Length);
                        // FlushFinalBlock writes the padded last block; without it the final
                        // partial block would be missing from ms.
                        crypto.FlushFinalBlock();
                        return ms.ToArray();
                    }
                }
            }
        }

        private static byte[] OnDecrypt(byte[] buffer, byte[] key, byte[] iv)
        {
            using (var alg = System.Security.Cryptography.DES.Create())
            {
                using (var ms = new MemoryStream())
                {
                    using (var crypto = new System.Security.Cryptography.CryptoStream(ms, alg.CreateDecryptor(key, iv), System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        crypto.Write(buffer, 0, buffer.Length);
                        // Here the last block is checked and its padding stripped; a wrong key or
                        // damaged bytes typically raise a CryptographicException.
                        crypto.FlushFinalBlock();
                        return ms.ToArray();
                    }
                }
            }
        }
    }

    //配置文件属性  
    public sealed class XmlConfigAttribute : Attribute
    {
        public XmlConfigAttribute(string path)
        {
            FileName = path;
        }
        public string FileName { get; set; }
        public string GetConfigFile()
        {
            // Relative names resolve against the application base directory; Path.Combine returns
            // an absolute FileName unchanged.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
        }
    }
    //是否加密属性  
    public sealed class XmlEncryptAttribute : Attribute
    {
        /// <summary>
        /// Only a marker: Get and Set check whether the type carries it and read nothing from it.
        /// </summary>
        public XmlEncryptAttribute() { }
    }
}
