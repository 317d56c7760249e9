// Stand-in for the network devices of a shop's LAN, from lan.json, run inside the caimayin-lan
// namespace: each device takes its own address on lan1. ESC/POS printers listen on TCP 9100 and answer the
// status queries (DLE EOT 1/2/4) and the model query (GS I 67), take print data (kept in lan-printed.txt) and
// obey the set-address command (ESC GS 'I' 'P' a b c d: they re-address and listen there). Paper and cover come
// from lan-state.json (address → {"paper": "ok"|"near-end"|"out", "cover": "closed"|"open"}), which a person may
// edit. A device with "ipp" also answers IPP Get-Printer-Attributes on port 631; one with "printer": false only
// takes connections on 9100.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CaiMayIn.Hosts
{
    internal sealed class Printers
    {
        private readonly string _folder;
        private readonly object _gate = new object();

        public Printers(string folder)
        {
            _folder = folder;
        }

        public int Run(string lanJson)
        {
            foreach (JObject device in JArray.Parse(File.ReadAllText(lanJson)))
            {
                var d = device;
                new Thread(() => Serve(d)) { IsBackground = false }.Start();
            }
            return 0;
        }

        private void Serve(JObject device)
        {
            string address = (string)device["address"];
            while (address != null)
            {
                Ip("addr add " + address + "/24 dev lan1");
                if (device["ipp"] != null) new Thread(() => Ipp(address, (string)device["ipp"])) { IsBackground = true }.Start();
                var listener = new TcpListener(IPAddress.Parse(address), 9100);
                listener.Start();
                Console.WriteLine((string)device["model"] + " on " + address);
                string moved = null;
                while (moved == null)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                        moved = Talk(client.GetStream(), device, address);
                }
                listener.Stop();
                Ip("addr del " + address + "/24 dev lan1");
                Console.WriteLine((string)device["model"] + " moves to " + moved);
                address = moved;
            }
        }

        /// <summary>Answers one connection; returns the new address when told to move.</summary>
        private string Talk(NetworkStream stream, JObject device, string address)
        {
            var printed = new List<byte>();
            var buffer = new byte[4096];
            bool printer = (bool?)device["printer"] ?? true;
            int n;
            stream.ReadTimeout = 5000;
            try
            {
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var data = buffer.Take(n).ToList();
                    for (int i = 0; i < data.Count; i++)
                    {
                        if (!printer) continue;
                        if (data[i] == 0x10 && i + 2 < data.Count && data[i + 1] == 0x04)
                        {
                            stream.WriteByte(Status(address, data[i + 2]));
                            i += 2;
                        }
                        else if (data[i] == 0x1D && i + 2 < data.Count && data[i + 1] == 0x49 && data[i + 2] == 0x43)
                        {
                            if (device["model"]?.Type == JTokenType.String)
                            {
                                byte[] name = Encoding.ASCII.GetBytes("_" + (string)device["model"] + "\0");
                                stream.Write(name, 0, name.Length);
                            }
                            i += 2;
                        }
                        else if (data[i] == 0x1B && i + 7 < data.Count && data[i + 1] == 0x1D && data[i + 2] == 0x49 && data[i + 3] == 0x50)
                            return string.Join(".", data.Skip(i + 4).Take(4));
                        else printed.Add(data[i]);
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                if (printed.Count > 0)
                    lock (_gate)
                        File.AppendAllText(Path.Combine(_folder, "lan-printed.txt"),
                            "==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · " + address + " ====\n" + Encoding.UTF8.GetString(printed.ToArray()) + "\n");
            }
            return null;
        }

        /// <summary>The status byte of DLE EOT n: bits 1 and 4 always set; cover open, paper near its end or out from the state file.</summary>
        private byte Status(string address, byte n)
        {
            JObject state;
            lock (_gate)
            {
                string path = Path.Combine(_folder, "lan-state.json");
                state = (File.Exists(path) ? JObject.Parse(File.ReadAllText(path))[address] as JObject : null) ?? new JObject();
            }
            int b = 0x12;
            if (n == 2 && (string)state["cover"] == "open") b |= 0x04;
            if (n == 4 && (string)state["paper"] == "near-end") b |= 0x0C;
            if (n == 4 && (string)state["paper"] == "out") b |= 0x60;
            return (byte)b;
        }

        /// <summary>IPP on port 631: every request gets the printer's attributes.</summary>
        private static void Ipp(string address, string makeAndModel)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + address + ":631/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                var request = new byte[8];
                context.Request.InputStream.Read(request, 0, 8);
                var body = new MemoryStream();
                // IPP/2.0 successful-ok, the request's id, then the operation and printer attribute groups.
                body.Write(new byte[] { 2, 0, 0, 0, request[4], request[5], request[6], request[7], 0x01 }, 0, 9);
                Attribute(body, 0x47, "attributes-charset", "utf-8");
                Attribute(body, 0x48, "attributes-natural-language", "en");
                body.WriteByte(0x04);
                Attribute(body, 0x45, "printer-uri-supported", "ipp://" + address + ":631/ipp/print");
                Attribute(body, 0x41, "printer-make-and-model", makeAndModel);
                body.WriteByte(0x03);
                context.Response.ContentType = "application/ipp";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body.ToArray(), 0, (int)body.Length);
                context.Response.Close();
            }
        }

        private static void Attribute(Stream body, byte tag, string name, string value)
        {
            byte[] n = Encoding.UTF8.GetBytes(name), v = Encoding.UTF8.GetBytes(value);
            body.WriteByte(tag);
            body.Write(new[] { (byte)(n.Length >> 8), (byte)n.Length }, 0, 2);
            body.Write(n, 0, n.Length);
            body.Write(new[] { (byte)(v.Length >> 8), (byte)v.Length }, 0, 2);
            body.Write(v, 0, v.Length);
        }

        private static void Ip(string arguments)
        {
            using (var ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false })) ip.WaitForExit();
        }
    }
}
