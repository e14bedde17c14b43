// Plain stand-in for the maker's online server directory (a web service), written for Final Days from the
// calls in ServerDirectory: public servers register with GET register/?port=N, and the online browser lists
// them with GET query/ ("Final Days Server List v1" and one "address:port" a line). It listens on this machine
// only; entries that have not registered again for five minutes are dropped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace ServerDirectory
{
    public static class Program
    {
        private static readonly TimeSpan EntryLifetime = TimeSpan.FromMinutes(5);

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:30280/api/serverdirectory/";
            var servers = new Dictionary<string, DateTime>();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Server directory listening on " + prefix);

            while (true)
            {
                var context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                string body;
                if (path.EndsWith("/register") && int.TryParse(context.Request.QueryString["port"], out int port))
                {
                    string address = context.Request.RemoteEndPoint.Address + ":" + port;
                    servers[address] = DateTime.UtcNow;
                    Console.WriteLine("Registered " + address);
                    body = "OK";
                }
                else if (path.EndsWith("/query"))
                {
                    foreach (var stale in servers.Where(s => DateTime.UtcNow - s.Value > EntryLifetime).ToList())
                    {
                        servers.Remove(stale.Key);
                    }
                    body = "Final Days Server List v1\n" + string.Concat(servers.Keys.Select(s => s + "\n"));
                }
                else
                {
                    context.Response.StatusCode = 404;
                    body = "";
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
