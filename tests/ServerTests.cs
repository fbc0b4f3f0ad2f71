/*
 * Integration tests that run the server as a separate mono process in a fresh temp folder and talk
 * to it over HTTP on loopback. Start prepares the folder: it copies the executable and
 * Application.cs, writes the test's www files, and rewrites NHttpd.xml with a free port and the
 * debug flag. It then launches the process, gathers its stdout and stderr into one shared buffer,
 * and waits until the port accepts connections. Get returns the status, content type and body,
 * including for error statuses. Stop sends Enter and returns the captured console, and Dispose
 * kills a still-running server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace Nhttpd.Tests
{
    /// <summary>
    /// Each test starts the built program as its user does: `mono Nhttpd.exe` in a working folder
    /// that holds Nhttpd.exe, the shipped NHttpd.xml (on a free port) and Application.cs, and the test's own www.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each test its own folder, since xUnit builds a fresh class
        /// instance for every test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "nhttpd-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Written from the output and error event threads at once, so every access takes the lock
        /// on it.
        /// </summary>
        private readonly StringBuilder console = new StringBuilder();
        private Process server;
        private int port;

        //--------------------------------------------------
        /// <param name="files">pairs of a path under www and its text</param>
        private void Start(bool debug, params string[] files)
        {
            string built = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(dir, "www"));
            File.Copy(Path.Combine(built, "Nhttpd.exe"), Path.Combine(dir, "Nhttpd.exe"));
            File.Copy(Path.Combine(built, "Application.cs"), Path.Combine(dir, "Application.cs"));
            // Files come in path and text pairs; an odd count makes files[i + 1] run past the
            // array and throw.
            for (int i = 0; i < files.Length; i += 2)
            {
                string file = Path.Combine(dir, "www", files[i]);
                // Creates subfolders named in the path, e.g. www/css for "css/site.css".
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, files[i + 1]);
            }

            // Binding to port 0 lets the OS pick a free port, and stopping the listener releases
            // it for the server.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            var xml = new XmlDocument();
            xml.Load(Path.Combine(built, "NHttpd.xml"));
            // Expects a root NHttpd element with Port and Debug children; a missing one makes the
            // indexer return null and this line throw.
            xml["NHttpd"]["Port"].InnerText = port.ToString();
            xml["NHttpd"]["Debug"].InnerText = debug.ToString();
            xml.Save(Path.Combine(dir, "NHttpd.xml"));

            // Standard input is redirected so Stop can send Enter, and redirection needs
            // UseShellExecute off.
            var info = new ProcessStartInfo("mono", "Nhttpd.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            server = Process.Start(info);
            server.OutputDataReceived += (s, e) => { lock (console) console.AppendLine(e.Data); };
            server.ErrorDataReceived += (s, e) => { lock (console) console.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();

            // Polls the port every 100 ms. When tries reaches 100 the filter fails, so the 101st
            // failed connect propagates and fails the test after about 10 seconds.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        //--------------------------------------------------
        /// <summary>Enter stops the server; returns all it wrote to the console.</summary>
        private string Stop()
        {
            server.StandardInput.WriteLine();
            Assert.True(server.WaitForExit(10000), "the server did not stop on Enter");
            // The untimed WaitForExit also waits for the redirected streams to drain, so the
            // buffer holds the final console lines.
            server.WaitForExit();
            lock (console) return console.ToString();
        }

        //--------------------------------------------------
        private (int status, string type, string body) Get(string url)
        {
            var request = WebRequest.Create("http://127.0.0.1:" + port + url);
            request.Timeout = 30000;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return ((int)response.StatusCode, response.ContentType, reader.ReadToEnd());
            }
        }

        public void Dispose()
        {
            // server is still null when Start threw before launching the process.
            if (server != null && !server.HasExited)
            {
                server.Kill();
            }
            Directory.Delete(dir, true);
        }

        //--------------------------------------------------
        [Fact]
        public void StartsFromSettingsAndStopsOnEnter()
        {
            Start(false, "index.html", "home");

            Assert.Equal(200, Get("/").status);
            // Without Debug the server must not log requests.
            Assert.DoesNotContain("[GET]", Stop());
        }

        [Fact]
        public void FileUnderRootAnswersItsBytesAndMimeType()
        {
            // Raises the per-host client connection limit so the eight parallel requests below are
            // not queued.
            ServicePointManager.DefaultConnectionLimit = 8;
            Start(false, "css/site.css", "body { color: red; }", "my file.txt", "spaced", "big.txt", new string('x', 5000000));

            Assert.Equal((200, "text/css", "body { color: red; }"), Get("/css/site.css"));
            Assert.Equal("spaced", Get("/my%20file.txt").body);

            // Reads one byte of the 5,000,000-byte file and then drops the connection. The eight
            // parallel downloads that follow must each still report the full length.
            var cancelled = WebRequest.Create("http://127.0.0.1:" + port + "/big.txt");
            cancelled.GetResponse().GetResponseStream().ReadByte();
            cancelled.Abort();
            var parallel = new System.Threading.Tasks.Task<WebResponse>[8];
            for (int i = 0; i < parallel.Length; i++)
            {
                parallel[i] = WebRequest.Create("http://127.0.0.1:" + port + "/big.txt").GetResponseAsync();
            }
            Assert.All(parallel, t => Assert.Equal(5000000, t.Result.ContentLength));
        }

        [Fact]
        public void FolderAnswersFirstDefaultThatExists()
        {
            // "both" holds both defaults and index.html wins. It is requested without a trailing
            // slash, while "only" uses one.
            Start(false, "both/index.html", "html", "both/index.nsp", "nsp", "only/index.nsp", "nsp");

            Assert.Equal("html", Get("/both").body);
            Assert.Equal("nsp", Get("/only/").body);
        }

        [Fact]
        public void MissingFileOrDefaultAnswers400()
        {
            Start(false, "empty/readme.txt", "no default here");

            // A missing file, a folder with no default page, and a missing folder all answer 400,
            // not 404.
            Assert.Equal(400, Get("/missing.txt").status);
            Assert.Equal(400, Get("/empty/").status);
            Assert.Equal(400, Get("/nowhere/index.nsp").status);
        }

        [Fact]
        public void NspPagesCompileWithTheProgramsApplication()
        {
            Start(false,
                "app/index.nsp", "Count: <% for (int i = 1; i <= 3; i++) { output.Append(i); } %> Hi <% output.Append(QueryString[\"name\"]); %>",
                "app/other.nsp", "<p>\"other\" C:\\new</p>",
                "app/silent.nsp", "<% int n = 0; %>");

            // The expected bodies show that whitespace beside code blocks is dropped, quotes and
            // backslashes in plain text pass through, and a page that writes nothing answers 200
            // with an empty body.
            Assert.Equal("Count:123HiAnn", Get("/app/index.nsp?name=Ann").body);
            Assert.Equal("<p>\"other\" C:\\new</p>", Get("/app/other.nsp").body);
            var silent = Get("/app/silent.nsp");
            Assert.Equal((200, ""), (silent.status, silent.body));
        }

        [Fact]
        public void FoldersOwnApplicationIsUsedWithItsReferences()
        {
            // This folder's own Application.cs adds a System.Xml.dll reference, which the page's
            // call to Title() needs.
            Start(false,
                "own/Application.cs", "//ref System.dll\n//ref System.Xml.dll\n//ref Nhttpd.exe\n\n"
                    + "partial class Application : Nhttpd.ApplicationBase\n{\n"
                    + "    string Title() { var x = new System.Xml.XmlDocument(); x.LoadXml(\"<t>own</t>\"); return x.DocumentElement.InnerText; }\n"
                    + "    string Title(int n) { return null; }\n}\n",
                "own/index.nsp", "<% output.Append(Title()); %>");

            Assert.Equal("own", Get("/own/index.nsp").body);
            // Neither an unknown page nor a .cs source file in that folder is served; both answer
            // 400.
            Assert.Equal(400, Get("/own/title.nsp").status);
            Assert.Equal(400, Get("/own/source.cs").status);
            Assert.Equal(400, Get("/own/Application.cs").status);
        }

        [Fact]
        public void PageThatFailsToCompileOrThrowsAnswers500AndNoPageAnswers400()
        {
            // throws.nsp writes "lost" before throwing, yet an empty body is expected, so output
            // written before the exception is not sent.
            Start(false, "bad/index.nsp", "<% NoSuchCall(); %>", "good/index.nsp", "good", "good/throws.nsp", "lost<% throw new System.Exception(); %>");

            Assert.Equal(500, Get("/bad/index.nsp").status);
            var thrown = Get("/good/throws.nsp");
            Assert.Equal((500, ""), (thrown.status, thrown.body));
            Assert.Equal(400, Get("/good/none.nsp").status);
            Assert.Equal(400, Get("/good/httpprocess.nsp").status);
            // The compiler error for the unknown NoSuchCall name is written to the console.
            Assert.Contains("CS0103", Stop());
        }

        [Fact]
        public void DebugLogsEachRequest()
        {
            Start(true, "a.txt", "a");

            Get("/a.txt");
            // In debug mode each request is logged with its method, full URL and the client's
            // address and port.
            Assert.Matches(@"\[GET\] \[http://127\.0\.0\.1:" + port + @"/a\.txt\] from 127\.0\.0\.1:\d+", Stop());
        }
    }
}
