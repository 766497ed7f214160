/*
 * Tests how SetupConfiguration is stored and validated. The first test saves a configuration with
 * XmlConfigurationMapper.Set and checks that the file at the replication.db path cannot be parsed
 * as plain XML. It then reads the file back with Get and compares every field, including non-ASCII
 * text. The second test walks Valid through its cases: AuthType 0 passes without Address, UserName
 * and Password, AuthType 1 needs all three, and an empty Company or a null ProcessType fails.
 */
using System.IO;
using System.Xml;
using SYNOZO.Replication.Configuration;
using SYNOZO.Replication.Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SYNOZO.Replication.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SetThenGetRoundTripsThroughAnEncryptedFile()
        {
            SetupConfiguration config = new SetupConfiguration
            {
                Company = "公司A", Mobile = "13800000000", AuthType = 1, Address = "127.0.0.1",
                UserName = "sa", Password = "pw", Database = "Shop", Version = "X1", ProcessType = 0
            };
            XmlConfigurationMapper.Set(config);

            string path = new XmlConfigAttribute("replication.db").GetConfigFile();
            Assert.Throws<XmlException>(() => new XmlDocument().LoadXml(File.ReadAllText(path)));

            SetupConfiguration read = XmlConfigurationMapper.Get<SetupConfiguration>();
            Assert.Equal("公司A", read.Company);
            Assert.Equal("13800000000", read.Mobile);
            Assert.Equal(1, read.AuthType);
            Assert.Equal("127.0.0.1", read.Address);
            Assert.Equal("sa", read.UserName);
            Assert.Equal("pw", read.Password);
            Assert.Equal("Shop", read.Database);
            Assert.Equal("X1", read.Version);
            Assert.Equal(0, read.ProcessType);
        }

        [Fact]
        public void ValidAsksForTheLoginOnlyWithSqlLogin()
        {
            SetupConfiguration windows = new SetupConfiguration { AuthType = 0, Company = "c", Database = "d", Version = "X1", ProcessType = 0 };
            Assert.True(windows.Valid());

            SetupConfiguration sql = new SetupConfiguration { AuthType = 1, Company = "c", Database = "d", Version = "X1", ProcessType = 0 };
            Assert.False(sql.Valid());
            sql.Address = "127.0.0.1";
            sql.UserName = "sa";
            sql.Password = "pw";
            Assert.True(sql.Valid());

            sql.Company = string.Empty;
            Assert.False(sql.Valid());
            windows.ProcessType = null;
            Assert.False(windows.Valid());
        }
    }
}
