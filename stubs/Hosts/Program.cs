// Stand-in for the servers and network devices these machines cannot reach (DESIGN §3.2): one console program
// run with mono, its role chosen by the first argument.
//   servers URLFILE — on 127.0.0.1: the driver catalogue and the makers' download sites (Catalog.cs); writes
//                     its base address (http://127.0.0.1:PORT) to URLFILE once it listens, then serves until stopped.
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
            if (args.Length == 2 && args[0] == "servers") return Servers(args[1]);
            if (args.Length == 3 && args[0] == "printers") return new Printers(args[2]).Run(args[1]);
            Console.Error.WriteLine("usage: Hosts.exe servers URLFILE | printers LANJSON FOLDER");
            return 2;
        }

        private static int Servers(string urlFile)
        {
            // The system picks a free port, so several checkouts can run side by side.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var catalog = new Catalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"), root);
            var listener = new HttpListener();
            listener.Prefixes.Add(root + "/");
            listener.Start();
            File.WriteAllText(urlFile, root);
            Console.WriteLine("servers on " + root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context, catalog));
            }
        }

        private static void Answer(HttpListenerContext context, Catalog catalog)
        {
            HttpListenerRequest request = context.Request;
            (int Status, string Type, byte[] Body) reply;
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    reply = catalog.Serve(request.HttpMethod, request.Url.AbsolutePath, request.QueryString["grant"], reader.ReadToEnd());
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
