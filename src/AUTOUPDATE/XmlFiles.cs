using System.Xml;
using System.IO;

namespace AutoUpdate
{
    /// <summary>
    /// The document is loaded once at construction and then queried by XPath.
    /// </summary>
    public class XmlFiles : XmlDocument
    {
        //1．XML文件名
        private string _xmlFileName;   // XML文件名
        public string XmlFileName
        {
            get { return _xmlFileName; }
            set { _xmlFileName = value; }
        }


        //2．构造方法
        /// <summary>
        /// 构造XmlFiles,并将传入string对象做为XML文件名
        /// </summary>
        /// <param name="xmlFile">XML配置文件对象</param>
        public XmlFiles(string xmlFile)
        {
            XmlFileName = xmlFile;          //XML文件名
            // A missing or malformed file throws here, out of the constructor.
            Load(xmlFile);                  //默认对象
        }

        /// <summary>
        /// 查找指定节点,返回查找到的第一个节点

        /// </summary>
        /// <param name="xPath">取得自"Configuration/UpdateFileList/File"节点下的列表</param>
        /// <returns></returns>
        public XmlNode FindNode(string xPath)
        {
            // Returns null when nothing matches.
            return this.SelectSingleNode(xPath);
        }

        /// <summary>
        /// 取得指定节点的值
        /// </summary>
        /// <param name="xPath">指定XML节点的路径</param>
        /// <returns>节点值</returns>
        public string GetNodeValue(string xPath)
        {
            // Throws when the path matches nothing.
            return this.SelectSingleNode(xPath).InnerText;   //取得指定路径的节点值
        }
        /// <summary>
        /// 取得指定节点列表
        /// </summary>
        /// <param name="xPath">取得自"Configuration/UpdateFileList/File"节点下的列表</param>
        public XmlNodeList GetNodeList(string xPath)
        {
            // Throws when the path matches nothing; ChildNodes also includes comment and
            // whitespace nodes.
            return this.SelectSingleNode(xPath).ChildNodes;
        }
    }
}
