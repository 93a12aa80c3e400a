/*
 * Exercises AppUpdater and XmlFiles against XML lists written to a fresh temp folder and, for
 * downloads, a loopback HTTP server. CheckForUpdate is checked for the files it reports and for
 * its -1 and 0 results. DownAutoUpdateFile is checked for plain, chunked and empty responses.
 * XmlFiles is checked for its path lookups.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AutoUpdate;
using Xunit;

namespace AutoUpdate.Tests
{
    // One class: CheckForUpdate writes update.log in the working folder, so these tests run one at a time.
    public class AppUpdaterTests
    {
        /// <summary>
        /// Serves as the local list in each test and as the body the HTTP server returns, so a
        /// downloaded file can be compared with it.
        /// </summary>
        const string Local = "<AutoUpdater><Updater><Url>http://127.0.0.1/UpdateList.xml</Url></Updater><Files>"
            + "<File Name=\"a.dll\" Ver=\"1.0.0\" Url=\"http://127.0.0.1/a.dll\" />"
            + "<File Name=\"b.dll\" Ver=\"1.0.0\" Url=\"http://127.0.0.1/b.dll\" /></Files></AutoUpdater>";

        /// <summary>
        /// xUnit makes a new class instance for each test, so each test writes into its own folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// Creates the folder on first use and overwrites any file of the same name.
        /// </summary>
        string Write(string name, string xml)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, xml);
            return path;
        }

        [Fact]
        public void CheckForUpdateReturnsNewerAndNewFiles()
        {
            // Against Local, a.dll moves from 1.0.0 to 1.0.1, b.dll is unchanged and c.dll is new,
            // so two entries are expected: a, then c.
            string server = Write("server.xml", "<AutoUpdater><Files>"
                + "<File Name=\"a.dll\" Ver=\"1.0.1\" Url=\"http://127.0.0.1/a.dll\" />"
                + "<File Name=\"b.dll\" Ver=\"1.0.0\" Url=\"http://127.0.0.1/b.dll\" />"
                + "<File Name=\"c.dll\" Ver=\"1.0.0\" Url=\"http://127.0.0.1/c.dll\" /></Files></AutoUpdater>");
            Hashtable list;
            Assert.Equal(2, new AppUpdater().CheckForUpdate(server, Write("local.xml", Local), out list));
            // Each entry holds the name, the version, a null third slot and the URL, in server
            // order.
            Assert.Equal(new[] { "a.dll", "1.0.1", null, "http://127.0.0.1/a.dll" }, (string[])list[0]);
            Assert.Equal(new[] { "c.dll", "1.0.0", null, "http://127.0.0.1/c.dll" }, (string[])list[1]);
        }

        [Fact]
        public void CheckForUpdateErrorPaths()
        {
            string local = Write("local.xml", Local);
            string missing = Path.Combine(dir, "missing.xml");
            Hashtable list;
            AppUpdater updater = new AppUpdater();
            // A missing file on either side gives -1, whichever argument it is.
            Assert.Equal(-1, updater.CheckForUpdate(missing, local, out list));
            Assert.Equal(-1, updater.CheckForUpdate(local, missing, out list));
            // A server list with no Files element gives 0 and an empty list, not -1.
            Assert.Equal(0, updater.CheckForUpdate(Write("server.xml", "<AutoUpdater />"), local, out list));
            Assert.Empty(list);
        }

        [Fact]
        public void DownAutoUpdateFileMakesTheFolderAndWritesTheList()
        {
            // Binding to port 0 makes the OS choose a free port; it is read, then released so
            // HttpListener can claim it under a prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            string body = Local;
            // The server loop captures body and chunked, so changing them between calls changes
            // the next response.
            bool chunked = false;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    // Blocks until a request arrives; listener.Stop in the finally block makes
                    // this call throw, which ends the background task.
                    HttpListenerContext context = listener.GetContext();
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    // Switches between a fixed Content-Length and chunked transfer, so both
                    // download paths are tried.
                    if (chunked)
                        context.Response.SendChunked = true;
                    else
                        context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            try
            {
                AppUpdater updater = new AppUpdater { UpdaterUrl = prefix + "UpdateList.xml" };
                string folder = Path.Combine(dir, "down");
                updater.DownAutoUpdateFile(folder);
                Assert.Equal(Local, File.ReadAllText(Path.Combine(folder, "UpdateList.xml")));

                // A response sent in chunks has no Content-Length (-1) and is still downloaded.
                chunked = true;
                string streamed = Path.Combine(dir, "streamed");
                updater.DownAutoUpdateFile(streamed);
                Assert.Equal(Local, File.ReadAllText(Path.Combine(streamed, "UpdateList.xml")));

                chunked = false;
                // An empty body has Content-Length 0; the test expects DownAutoUpdateFile to
                // create the folder yet write no file.
                body = "";
                string empty = Path.Combine(dir, "empty");
                updater.DownAutoUpdateFile(empty);
                Assert.True(Directory.Exists(empty));
                Assert.False(File.Exists(Path.Combine(empty, "UpdateList.xml")));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void XmlFilesReadsValuesAndNodes()
        {
            XmlFiles xml = new XmlFiles(Write("local.xml", Local));
            Assert.Equal("http://127.0.0.1/UpdateList.xml", xml.GetNodeValue("AutoUpdater/Updater/Url"));
            // XPath positions start at 1, so File[2] is b.dll.
            Assert.Equal("b.dll", xml.FindNode("AutoUpdater/Files/File[2]").Attributes["Name"].Value);
            // The count is 2 because the test expects the File children of Files, not the single
            // Files node.
            Assert.Equal(2, xml.GetNodeList("AutoUpdater/Files").Count);
        }
    }
}
