// Stand-in for the defense server that the agent asks for policies and reports to: an
// HttpListener on 127.0.0.1 at the port given on the command line, answering from a folder.
//   mono DefenseServer.exe <port> <folder>
// POST: answered with <folder>/<kind>.json, where the kind is the value of the body's naming
// field (ApiName, panel_package, Action or module), or 404 when there is no such file. Every body
// received is appended to <folder>/requests.log, one line each.
// GET /: the caller's address (standing in for an external-address service).
// GET /<path>: the file at that path under the folder, or 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DefenseServer
{
    public static class Program
    {
        private static readonly string[] NamingFields = { "ApiName", "panel_package", "Action", "module" };
        private static readonly object LogLock = new object();

        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Defense server stand-in on http://127.0.0.1:" + args[0] + "/ answering from " + folder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Answer(context, folder));
            }
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            try
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                if (context.Request.HttpMethod == "POST")
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    lock (LogLock)
                    {
                        File.AppendAllText(Path.Combine(folder, "requests.log"), body.Replace("\r", "").Replace("\n", " ") + Environment.NewLine);
                    }
                    string kind = null;
                    try
                    {
                        JObject request = JObject.Parse(body);
                        kind = NamingFields.Select(name => request[name]?.ToString()).FirstOrDefault(value => !string.IsNullOrEmpty(value));
                    }
                    catch (Exception)
                    {
                    }
                    Console.WriteLine("POST " + path + " " + (kind ?? "(no kind)"));
                    SendFile(context, kind == null ? null : Path.Combine(folder, kind + ".json"));
                }
                else if (path == "/")
                {
                    Send(context, 200, Encoding.UTF8.GetBytes(context.Request.RemoteEndPoint.Address.ToString()));
                }
                else
                {
                    Console.WriteLine("GET " + path);
                    SendFile(context, Path.Combine(folder, path.TrimStart('/')));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Answer failed: " + ex.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }

        private static void SendFile(HttpListenerContext context, string file)
        {
            if (file != null && File.Exists(file))
            {
                Send(context, 200, File.ReadAllBytes(file));
            }
            else
            {
                Send(context, 404, Encoding.UTF8.GetBytes("no answer for this request"));
            }
        }

        private static void Send(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
