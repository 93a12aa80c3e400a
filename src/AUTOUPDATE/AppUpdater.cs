/*
 * Downloads an update list from UpdaterUrl into a local folder and compares it with a local list
 * to pick the files to fetch. DownAutoUpdateFile saves the server list as UpdateList.xml, and a
 * caller then passes that path and the local list to CheckForUpdate. Both lists are read through
 * XmlFiles as the child nodes of AutoUpdater/Files. Problems reading individual entries are
 * written to update.log in the current directory rather than thrown.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Collections;
using System.Net;
using System.Xml;
using System.Windows.Forms;
using System.Reflection;
using log4net;

namespace AutoUpdate
{
    public class AppUpdater : IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        #region 初始化

        private string _updaterUrl;

        /// <summary>
        /// Used as the address for both the size probe and the download in DownAutoUpdateFile, so
        /// it must be set before that call.
        /// </summary>
        public string UpdaterUrl        //自动更新文件路径
        {
            set { _updaterUrl = value; }
            get { return _updaterUrl; }
        }

        #region 启动后台退出

        //创建一个组件,用于与公共资源交互
        private Component component = new Component();

        //构造函数
        public AppUpdater()
        {
        }

        bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Runs from both Dispose and the finalizer; only the explicit path disposes the Component,
        /// since the finalizer passes false.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    component.Dispose();
                }
            }
            disposed = true;
        }
        ~AppUpdater()
        {
            Dispose(false);
        }
        #endregion

        #endregion

        /// <summary>
        /// 查找需要升级的文件，并将它们储存在一个哈希表(updateFileList)中
        /// </summary>
        /// <param name="serverXmlFile">服务器上XML描述文件的路径</param>
        /// <param name="localXmlFile">本地XML描述文件</param>
        /// <param name="updateFileList">升级文件名,作为Key值存储的是升级文件路径</param>
        /// <returns>-1表示没有找到自动升级文件，0表示没有要升级的文件，大于0表示要升级的文件个数</returns>
        public int CheckForUpdate(string serverXmlFile, string localXmlFile, out Hashtable updateFileList)
        {
            #region 重要声明，声明一个日志文件用于记录升级文件加载错误情况
            // With append set to false, each check replaces the previous update.log.
            StreamWriter sw = new StreamWriter("update.log",false,Encoding.UTF8);
            #endregion

            // Assigned before any return, so callers get an empty table rather than null, even on
            // -1.
            updateFileList = new Hashtable();

            //1.检查升级文件是否存在
            if (!File.Exists(localXmlFile) || !File.Exists(serverXmlFile))
            {
                //升级文件有一个不存在时
                sw.Close();
                return -1;
            }

            // 2．创建和加载本地与下载来XML文件
            //声明处理本地与下载来的XML文件对象         
            XmlFiles newFileXml = new XmlFiles(serverXmlFile);  //下载来的XML文件
            // Loading happens in the constructor, so a malformed XML file throws here, outside any
            // try block.
            XmlFiles oldFileXml = new XmlFiles(localXmlFile);    //本地文件

            // 这里的XPath串不能定义得太绝对了 
            string xPath = "AutoUpdater/Files";

            XmlNodeList newFileNodes = null;  //下载来的XML文件节点
            try
            {
                //从下载来的XML文件中取得文件节点
                newFileNodes = newFileXml.GetNodeList(xPath);
            }
            catch (Exception e)
            {
                sw.WriteLine(DateTime.Now + " " + e.Message);
                sw.WriteLine(DateTime.Now + " " + e.StackTrace);
            }


            //从本地的XML文件中找到文件节点
            XmlNodeList oldFileNodes = oldFileXml.GetNodeList(xPath);

            // Reached when reading the server nodes failed and was logged above.
            if (newFileNodes == null)
            {
                //没有升级文件
                sw.Close();
                return 0;
            }

            // Serves as both the running count and the next Hashtable key, so keys run 0 to n-1 in
            // server order.
            int n = 0; //用在itemsToUpdate集合中对应索引

            // 3．比较以下载来XML文件为准
            for (int i = 0; i < newFileNodes.Count; i++)
            {
                XmlNode newFileNode = newFileNodes[i];

                try
                {
                    // Slot 0 holds the name, 1 the version and 3 the URL; slot 2 is left null.
                    string[] aFileInfo = new string[4]; //文件属性
                    // 取得下载来的XML文件的文件名与版本
                    string newName = newFileNodes.Item(i).Attributes["Name"].Value.Trim();
                    string newVer = newFileNodes.Item(i).Attributes["Ver"].Value.Trim();
                    string newURL = newFileNodes.Item(i).Attributes["Url"].Value.Trim();

                    ArrayList oldFileNamePath = new ArrayList();  //本地文件相对路径

                    // Rebuilt for every server entry. A local entry lacking Name or Ver is logged
                    // and skipped.
                    for (int j = 0; j < oldFileNodes.Count; j++)
                    {

                        try
                        {
                            //取出本地的Xml文件的文件名与版本
                            string oldPath = oldFileNodes.Item(j).Attributes["Name"].Value.Trim();
                            string oldVer = oldFileNodes.Item(j).Attributes["Ver"].Value.Trim();
                            // Name and version are stored in alternating slots, so a name at index
                            // k has its version at k+1. For example, local entries A 1.0 and B 2.0
                            // give [A, 1.0, B, 2.0]; IndexOf("B") is 2 and its version is at 3.
                            oldFileNamePath.Add(oldPath);  //本地与下载来相比相对应的XML属性节点值
                            oldFileNamePath.Add(oldVer);
                        }
                        catch (Exception e)
                        {
                            sw.WriteLine(DateTime.Now + " Local " + e.Message);
                            sw.WriteLine(DateTime.Now + " Local " + e.StackTrace);
                            sw.WriteLine(DateTime.Now + " Local " + newFileNode.OuterXml);
                        }

                    }

                    int index = oldFileNamePath.IndexOf(newName); //检查文件的新旧属性
                   
                    // 一查：查出当前目录中有新的文件需要加进来
                    if (index == -1)
                    {
                        //先检查所有本地文件中是不是已经存在新添加的文件了
                        aFileInfo[0] = newName;
                        aFileInfo[1] = newVer;
                        aFileInfo[3] = newURL;
                        updateFileList.Add(n, aFileInfo);
                        n += 1;
                    }
                    // 二查：发现本地的XML信息与下载来的XML信息不符
                    else if (index > -1 && (newVer.CompareTo(oldFileNamePath[index + 1].ToString()) > 0))
                    {
                        aFileInfo[0] = newName;
                        aFileInfo[1] = newVer;
                        aFileInfo[3] = newURL;
                        updateFileList.Add(n, aFileInfo);
                        n += 1;
                    }
 
                }
                catch (Exception e)
                {
                    // A server entry missing Name, Ver or Url fails on .Value and lands here. It
                    // is logged with its XML and skipped, and n does not advance.
                    sw.WriteLine(DateTime.Now + " " + e.Message);
                    sw.WriteLine(DateTime.Now + " " + e.StackTrace);
                    sw.WriteLine(DateTime.Now + " " + newFileNode.OuterXml);
                }

            }

            sw.Close(); //关闭记录文件
                        
            return n;   //若找到待升级文件，返回个数
        }

        #region 始化自动更新文件
        /// <summary>
        /// 始化自动更新文件
        /// </summary>
        /// <param name="downpath">自动升级文件下载到本地路径</param>
        public void DownAutoUpdateFile(string downpath)
        {
            if (!Directory.Exists(downpath))  //自动升级文件目录不存在，先要创建
            {
                Directory.CreateDirectory(downpath);
            }

            // Always the same file name, so each download overwrites the previous list.
            string downFile = downpath + "/UpdateList.xml";

            WebRequest request = WebRequest.Create(UpdaterUrl);
            WebResponse response = request.GetResponse();
            // The first request is only used to read the length and is closed at once. An unknown
            // length is -1, so only a reported length of exactly 0 skips the download.
            long contentLength = response.ContentLength;
            response.Close();

            if (contentLength != 0)  //网络上文件有时可能为0
            {
                WebClient client = new WebClient();
                // Opens a second connection to the same URL and writes the body to downFile.
                client.DownloadFile(UpdaterUrl, downFile);
            }
        }
        #endregion
    }
}
