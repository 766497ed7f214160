/*
 * Holds replication setup values bound to XML elements under a "configuration" root, checks them,
 * and turns them into SQL Server connection strings. Valid and every connection-string method
 * branch on the same test: AuthType 0 means integrated security on the local default server, and
 * any other value means a SQL login. The parameterless CreateConnectionString goes through the
 * static CreateConnection, so it always targets master. The overload that takes a name targets
 * that database instead. SqliteDbPath is excluded from XML binding, so it has to be set in code.
 */
using SYNOZO.Replication.Utility;
using System;
using System.Xml.Serialization;

namespace SYNOZO.Replication.Configuration
{
    [XmlRoot("configuration")]
    [XmlConfig("replication.db")]
    [XmlEncrypt]
    public class SetupConfiguration
    {
        /// <summary>
        /// 客户单位名称
        /// </summary>
        [XmlElement("company")]
        public string Company { get; set; }
        /// <summary>
        /// 身份验证类型
        /// </summary>
        [XmlElement("authtype")]
        public Int32 AuthType { get; set; }
        /// <summary>
        /// 手机
        /// </summary>
        [XmlElement("mobile")]
        public string Mobile { get; set; }
        /// <summary>
        /// SQL服务地址
        /// </summary>
        [XmlElement("address")]
        public string Address { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        [XmlElement("username")]
        public string UserName { get; set; }
        /// <summary>
        /// 口令
        /// </summary>
        [XmlElement("password")]
        public string Password { get; set; }
        /// <summary>
        /// 源数据库名称
        /// </summary>
        [XmlElement("database")]
        public string Database { get; set; }
        /// <summary>
        /// 产品版本
        /// </summary>
        [XmlElement("version")]
        public string Version { get; set; }

        /// <summary>
        /// 复制时点
        /// </summary>
        [XmlElement("optiontime")]
        public string OptionTime { get; set; }

        /// <summary>
        /// 处理方式(0:抽取数据，1:替换数据库)
        /// </summary>
        [XmlElement("processType")]
        public Int32? ProcessType { get; set; }

        /// <summary>
        /// 本地文件
        /// </summary>
        [XmlIgnore]
        public string SqliteDbPath { get; set; }


        public bool Valid()
        {
            // AuthType 0 connects with integrated security to the local server, so address, user
            // name and password are not required. ProcessType must still have a value, since null
            // counts as missing.
            if (AuthType == 0)
            {
                return !(string.IsNullOrEmpty(Database) || string.IsNullOrEmpty(Version) || string.IsNullOrEmpty(Company) || !ProcessType.HasValue);
            }
            else
            {
                return !(string.IsNullOrEmpty(Address) || string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password) || string.IsNullOrEmpty(Database) || string.IsNullOrEmpty(Version) || string.IsNullOrEmpty(Company) || !ProcessType.HasValue);
            }
        }

        public string CreateConnectionString()
        {
            return CreateConnection(AuthType, Address, UserName, Password);
        }

        public string CreateConnectionString(string dbName)
        {
            if (AuthType == 0)
            {
                return string.Format("Data Source=.;Initial Catalog={0};Integrated Security=True;", dbName);
            }
            // Any nonzero AuthType builds a SQL login on the fixed port 1433. Because the password
            // sits inside single quotes, each quote in it is doubled, so O'Neil becomes
            // Password='O''Neil'.
            return string.Format("Data Source={0},1433;Initial Catalog={1};Integrated Security=False;User ID={2};Password='{3}';Connect Timeout=15;Encrypt=False;TrustServerCertificate=False", Address, dbName, UserName, Password == null ? null : Password.Replace("'", "''"));
        }

        /// <summary>
        /// With nulls for address and credentials, only AuthType 0 gives a usable string; other
        /// values produce an empty server, user and password.
        /// </summary>
        public static string CreateConnection(Int32 authType)
        {
            return CreateConnection(authType, null, null, null);
        }

        public static string CreateConnection(Int32 authType, string address, string username, string password)
        {
            if (authType == 0)
            {
                return string.Format("Data Source=.;Initial Catalog=master;Integrated Security=True;");
            }
            return string.Format("Data Source={0},1433;Initial Catalog=master;Integrated Security=False;User ID={1};Password='{2}';Connect Timeout=15;Encrypt=False;TrustServerCertificate=False", address, username, password == null ? null : password.Replace("'", "''"));
        }


    }
}
