// Stand-in for the atwiki server (www31.atwiki.jp), which no machine here can reach.
// Answers each request with the file under FOLDER at the request URL's path, as UTF-8 text/html, or 404.
// Usage: WikiStandIn PORT FOLDER; the program reaches it through http_proxy=http://127.0.0.1:PORT.
using System.IO;
using System.Net;
using System.Threading;

namespace WikiStandIn
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
        public static HttpListener Start(int port, string folder)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener, folder)) { IsBackground = true }.Start();
            return listener;
        }
        private static void Serve(HttpListener listener, string folder)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                string path = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] body = File.ReadAllBytes(path);
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
