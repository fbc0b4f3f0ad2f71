/*
 * Hosts a small HTTP server. The constructor reads port, root folder, debug flag, MIME map and
 * default page names from NHttpd.xml, a background thread accepts connections and queues each on
 * the thread pool, and HttpProcess either serves a static file or routes .nsp pages to a
 * per-folder application. On a folder's first .nsp request, BuildNSP joins its Application.cs with
 * every .nsp page turned into a method by ParseNSP, compiles it in memory, and the instance is
 * cached in nsps by folder path. Start must run before requests are accepted; Stop stops the
 * listener and waits for the accept thread.
 */
using System.Collections;
using System.Text;
using System.IO;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System;
using System.Xml;

namespace Nhttpd
{
    class Program
    {
        static void Main(string[] args)
        {
            NhttpServer server = new NhttpServer();
            server.Start();
            Console.Read();
            server.Stop();
        }
    }


    class NhttpServer
    {
        private HttpListener listener = new HttpListener();
        private Thread thread;
        private string[] _Default;
        private string _root;
        private bool DebugMode;

        /// <summary>
        /// key = path, value = Application
        /// </summary>
        private Hashtable nsps = new Hashtable(100);

        /// <summary>
        /// key = ext, value = mime type
        /// </summary>
        private Hashtable mime = new Hashtable(100);

        //--------------------------------------------------
        public NhttpServer()
        {
            XmlDocument xml = new XmlDocument();
            xml.Load("NHttpd.xml");
            int port = int.Parse(xml["NHttpd"]["Port"].InnerText);
            _root = xml["NHttpd"]["Root"].InnerText;
            DebugMode = bool.Parse(xml["NHttpd"]["Debug"].InnerText);

            listener.Prefixes.Add("http://*:" + port + "/");

            thread = new Thread(new ThreadStart(ThreadFnc));

            // Each Mime-Map child needs ext and type attributes; extensions are lowercased to
            // match the lowercased lookup in HttpProcess, and a repeated extension makes
            // Hashtable.Add throw, failing construction.
            foreach (XmlNode node in xml["NHttpd"]["Mime-Map"].ChildNodes)
            {
                mime.Add(
                    node.Attributes["ext"].Value.ToLower(),
                    node.Attributes["type"].Value.ToLower());
            }

            _Default = xml["NHttpd"]["Default"].InnerText.Split(';');
        }

        //--------------------------------------------------
        public void ThreadFnc()
        {
            try
            {
                // Handing each context to the thread pool lets the loop return to GetContext at
                // once, so requests run concurrently; that is why nsps and ApplicationBase take
                // locks.
                while (true)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(HttpProcess, context);
                }
            }
            catch (System.Exception e)
            {
                // Stopping the listener makes GetContext throw, so this is also how the loop
                // normally ends.
                ShowError(e.ToString());
                return;
            }
        }

        //--------------------------------------------------
        public void Start()
        {
            listener.Start();
            thread.Start();
        }

        //--------------------------------------------------
        public void Stop()
        {
            listener.Stop();
            thread.Join(5000);
        }

        //--------------------------------------------------
        public void HttpProcess(object arg)
        {
            var context = (HttpListenerContext)arg;
            var request = context.Request;
            var response = context.Response;

            if (DebugMode)
            {
                Console.WriteLine("[{0}] [{1}] from {2}", request.HttpMethod, request.Url, request.RemoteEndPoint);
            }

            // The unescaped URL path is mapped onto the root folder, e.g. root C:\www and request
            // /a%20b/x.html give C:\www\a b\x.html on Windows.
            string path = _root + Uri.UnescapeDataString(request.Url.AbsolutePath).Replace('/', Path.DirectorySeparatorChar);
            if (!IsUnderRoot(path))
            {
                response.StatusCode = 400;
                response.OutputStream.Close();
                return;
            }
            string ext = Path.GetExtension(path);

            // A path without an extension is treated as a folder: the first default name that
            // exists there is used, and if none does the folder path falls through to the 400
            // below.
            if (ext == "")
            {
                if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    path += Path.DirectorySeparatorChar;
                }

                foreach (string x in _Default)
                {
                    string str = path + x;
                    if (File.Exists(str))
                    {
                        path = str;
                        break;
                    }
                }
            }

            ext = Path.GetExtension(path).ToLower();
            // A missing .nsp page inside an existing folder still reaches ApplicationBase, which
            // answers 400.
            if (ext == ".nsp" && Directory.Exists(Path.GetDirectoryName(path)))
            {
                string nsp = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar;
                ApplicationBase app = null;

                // Lookup and build share one lock so concurrent first requests to a folder compile
                // it once; a failed build returns null, is not cached, and is retried on the next
                // request.
                lock (nsps)
                {
                    app = nsps[nsp] as ApplicationBase;

                    if (app == null)
                    {
                        var assembly = BuildNSP(nsp);
                        if (assembly != null)
                        {
                            // The compiled assembly must define a top-level type named
                            // Application, which the generated partial class declarations supply.
                            app = Activator.CreateInstance(assembly.GetType("Application")) as ApplicationBase;
                            nsps.Add(nsp, app);
                        }
                    }
                }

                if (app != null)
                {
                    app.HttpProcess(path, context);
                }
                else
                {
                    response.StatusCode = 500;
                    response.OutputStream.Close();
                }

            }
            else
            {
                // .cs files, including the generated source.cs, are never served; any other
                // existing file is read whole into memory and sent with the MIME type for its
                // extension, if one is mapped.
                if (File.Exists(path) && ext != ".cs")
                {
                    var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                    var buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);
                    fs.Close();

                    var type = (string)mime[ext];
                    if (type != null)
                    {
                        response.ContentType = type;
                    }

                    response.ContentLength64 = buffer.Length;
                    var output = response.OutputStream;
                    try
                    {
                        output.Write(buffer, 0, buffer.Length);
                        output.Close();
                    }
                    catch (IOException)
                    {
                        // the client went away before the file was sent
                    }
                }
                else
                {
                    response.StatusCode = 400;
                    response.OutputStream.Close();
                }
            }
        }

        //--------------------------------------------------
        private bool IsUnderRoot(string path)
        {
            try
            {
                // Both paths are made absolute so .. segments resolve before comparing; the
                // trailing separator keeps a sibling such as C:\www2 from matching root C:\www,
                // and any path error counts as outside.
                string root = Path.GetFullPath(_root + Path.DirectorySeparatorChar);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        //--------------------------------------------------
        private void ShowError(string msg)
        {
            var fg = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(msg);
            Console.ForegroundColor = fg;
        }

        //--------------------------------------------------
        private void ParseNSP(string nsp_file, StringBuilder source)
        {
            StreamReader sr = new StreamReader(nsp_file, Encoding.Default);
            string text = sr.ReadToEnd();
            sr.Close();

            string name = Path.GetFileNameWithoutExtension(nsp_file);

            // Each page becomes one parameterless method named after its file inside a partial
            // Application class, so all pages of a folder compile into the same class as
            // Application.cs.
            source.AppendLine("partial class Application");
            source.AppendLine("{");
            source.AppendLine("void " + name + "()");
            source.AppendLine("{");
            int p = 0;
            int e = 0;
            string str = null;
            // Text outside <% %> is trimmed and emitted as an output.Append call, with
            // backslashes, quotes, CR and LF escaped into a C# literal; text inside is pasted
            // verbatim as code. For example, Hi <% int n = 1; %> yields output.Append("Hi");
            // followed by int n = 1;.
            while (true)
            {
                e = text.IndexOf("<%", p);
                if (e == -1)
                {
                    str = text.Substring(p);
                }
                else
                {
                    str = text.Substring(p, e - p);
                }

                str = str.Trim();
                if (str.Length > 0)
                {
                    source.Append("output.Append(\"");
                    str = str.Replace("\\", "\\\\");
                    str = str.Replace("\"", "\\\"");
                    str = str.Replace("\r", "\\r");
                    str = str.Replace("\n", "\\n");
                    source.Append(str);
                    source.AppendLine("\");");
                }
                if (e == -1)
                {
                    break;
                }

                p = e + 2;
                e = text.IndexOf("%>", p);
                // An unclosed <% ends parsing after a console message, dropping the rest of the
                // page.
                if (e == -1)
                {
                    System.Console.WriteLine("<% %> not match");
                    break;
                }

                str = text.Substring(p, e - p);
                source.AppendLine(str);
                p = e + 2;
            }

            source.AppendLine("}");
            source.AppendLine("}");
        }


        //--------------------------------------------------
        public Assembly BuildNSP(string path)
        {
            List<string> references = new List<string>(10);

            //find Application.cs
            string appfile = path + "Application.cs";
            // A folder without its own Application.cs falls back to Application.cs in the process
            // working directory.
            if (!File.Exists(appfile))
            {
                appfile = "Application.cs";
            }
        	
            StreamReader sr = new StreamReader(appfile);
            StringBuilder source = new StringBuilder();

            string str;
            // Leading //ref lines name assemblies to reference and blank lines are skipped;
            // scanning stops at the first other line, which is kept as the start of the source.
            while (true)
            {
                str = sr.ReadLine();
                if (str == null)
                {
                    break;
                }
                str = str.Trim();
                if (str.Length > 0)
                {
                    if (!str.StartsWith("//ref "))
                    {
                        break;
                    }

                    references.Add(str.Substring("//ref ".Length));
                }
            }
            source.AppendLine(str);
            source.Append(sr.ReadToEnd());
            sr.Close();

            //compile NSP
            string[] nsp_files = Directory.GetFiles(path, "*.nsp", SearchOption.TopDirectoryOnly);
            // A page added after the first build is not compiled, since the folder's application
            // stays cached.
            foreach (string nsp_file in nsp_files)
            {
                ParseNSP(nsp_file, source);
            }

            //write .cs file
            string file = path + "source.cs";
            // The merged source is written to source.cs in the page folder, overwriting any
            // earlier one, and compiled from that file, so error line numbers refer to it.
            StreamWriter writer = new StreamWriter(file);
            writer.Write(source.ToString());
            writer.Close();

            //compile
            var csc = new Microsoft.CSharp.CSharpCodeProvider();
            var cp = new CompilerParameters();
            cp.GenerateInMemory = true;
            cp.GenerateExecutable = false;
            cp.ReferencedAssemblies.AddRange(references.ToArray());

            CompilerResults cr = csc.CompileAssemblyFromFile(cp, file);
            // Each error is printed with its line number, and null makes HttpProcess answer 500.
            if (cr.Errors.HasErrors)
            {
                var sb = new StringBuilder(1024);
                sb.AppendLine(file + ":");
                foreach (CompilerError err in cr.Errors)
                {
                    sb.AppendLine(err.Line + ": " + err.ErrorNumber + ": " + err.ErrorText);
                }

                ShowError(sb.ToString());

                return null;
            }

            return cr.CompiledAssembly;
        }

    }
}
