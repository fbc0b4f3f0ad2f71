/*
 * Runs one page request against a compiled application object. The page file's base name picks a
 * parameterless method on the runtime type, that method appends text to output, and the buffer is
 * sent back as UTF-8. The context and output buffer are shared by every request to the same
 * instance, so HttpProcess locks the instance for the whole call, and request, response and
 * QueryString read whichever context is current.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Nhttpd
{
    public class ApplicationBase
    {
		HttpListenerContext _context = null;
		/// <summary>
		/// Page methods append their response text here; HttpProcess clears it before each call and
		/// sends whatever is left afterwards.
		/// </summary>
		public StringBuilder output = new StringBuilder();
		List<HttpListenerContext> _ListenContext = new List<HttpListenerContext>();
		
        public HttpListenerRequest request
        {
            get
            {
                return _context.Request;
            }
        }

        public HttpListenerResponse response
        {
            get
            {
                return _context.Response;
            }
        }

        public NameValueCollection QueryString
        {
            get
            {
                return request.QueryString;
            }
        }

        public void HttpProcess(string path, HttpListenerContext context)
        {
            lock (this)
            {
                _context = context;

                string name = Path.GetFileNameWithoutExtension(path);
                MethodInfo method = this.GetType().GetMethod(name, 
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);

                // The method lookup ignores case, but the page file is checked under the method's
                // declared name; with no matching method or file the answer is 400.
                if (method == null || !File.Exists(Path.Combine(Path.GetDirectoryName(path), method.Name + ".nsp")))
                {
                    response.StatusCode = 400;
                }
                else
                {
                    output.Length = 0;

                    try
                    {
                        method.Invoke(this, new object[0]);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Console.WriteLine(e.InnerException);
                        // Partial output from a failing method is dropped so only the 500 status
                        // goes back.
                        output.Length = 0;
                        response.StatusCode = 500;
                    }

                    if (output.Length > 0)
                    {
                        byte[] buffer = Encoding.UTF8.GetBytes(output.ToString());
                        response.ContentLength64 = buffer.Length;
                        response.OutputStream.Write(buffer, 0, buffer.Length);
                    }
                }

                response.OutputStream.Close();
            }
        }
    }
}
