/*
 * Maps an XML "configuration" root holding an interval string, a host string and a "product"
 * element. Each "version" child of that element becomes a ProductVersion read from its name and
 * version attributes.
 */
using System.Collections.Generic;
using SYNOZO.Replication.Utility;
using System.Xml.Serialization;

namespace SYNOZO.Replication.Configuration
{
    [XmlRoot("configuration")]
    [XmlConfig("Configuration/BizUI.config")]
    public class TransferConfiguration
    {
        /// <summary>
        /// 检查升级时间点
        /// </summary>
        [XmlElement("interval")]
        public string Interval { get; set; }

        /// <summary>
        /// 服务提供端
        /// </summary>
        [XmlElement("host")]
        public string Host { get; set; }

        /// <summary>
        /// 系统产品组件
        /// </summary>
        [XmlArray("product"), XmlArrayItem("version")]
        public List<ProductVersion> Products { get; set; }
    }

    public class ProductVersion
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// Returns only Name and leaves out Version, so anywhere a product is turned into text it
        /// shows just the name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
