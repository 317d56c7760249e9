// Stand-in for the servers and network devices these machines cannot reach: one console program
// run with mono, its role chosen by the first argument.
//   servers URLFILE INSTALLER — on 127.0.0.1: the driver catalogue and the makers' download sites (Catalog.cs),
//                     the update feed serving INSTALLER and the telemetry sink (Updates.cs, state beside URLFILE);
//                     writes its base address (http://127.0.0.1:PORT) to URLFILE once it listens, then serves.
//   printers LANJSON FOLDER — the shop's network devices (Printers.cs), run inside the caimayin-lan namespace;
//                     their state and what they print live in FOLDER.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CaiMayIn.Hosts
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "servers") return Servers(args[1], args[2]);
            if (args.Length == 3 && args[0] == "printers") return new Printers(args[2]).Run(args[1]);
            Console.Error.WriteLine("usage: Hosts.exe servers URLFILE INSTALLER | printers LANJSON FOLDER");
            return 2;
        }

        private static int Servers(string urlFile, string installer)
        {
            // The system picks a free port, so several checkouts can run side by side.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var catalog = new Catalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"), root);
            var updates = new Updates(Path.GetDirectoryName(Path.GetFullPath(urlFile)), installer, root);
            var listener = new HttpListener();
            listener.Prefixes.Add(root + "/");
            listener.Start();
            File.WriteAllText(urlFile, root);
            Console.WriteLine("servers on " + root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context, catalog, updates));
            }
        }

        private static void Answer(HttpListenerContext context, Catalog catalog, Updates updates)
        {
            HttpListenerRequest request = context.Request;
            (int Status, string Type, byte[] Body) reply;
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    string path = request.Url.AbsolutePath, body = reader.ReadToEnd();
                    reply = path.StartsWith("/updates/") || path.StartsWith("/telemetry/")
                        ? updates.Serve(request.HttpMethod, path, body)
                        : catalog.Serve(request.HttpMethod, path, request.QueryString["grant"], body);
                }
            }
            catch (Exception ex) { reply = (500, "text/plain", Encoding.UTF8.GetBytes(ex.ToString())); }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " → " + reply.Status);
            try
            {
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.Type;
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                context.Response.Close();
            }
            catch (HttpListenerException) { }
        }
    }
}
