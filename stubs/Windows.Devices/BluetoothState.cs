// The Bluetooth stand-in's state: the JSON file named by CAIMAYIN_STUB_BLUETOOTH (seed: bluetooth.json
// here). A person pairs or unpairs a device by editing its "paired". Each read also brings the Windows stand-in's
// machine state (CAIMAYIN_STUB_MACHINE) in line: a paired device with a serial service has its outgoing COM port
// there, a present PnP device of class Ports; any other device has none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Windows.Devices
{
    internal static class BluetoothState
    {
        /// <summary>"on", "off" or "none" (also when there is no state).</summary>
        public static string Radio => (string)Read()?["radio"] ?? "none";

        /// <summary>The devices in range or paired, none while the radio is not on; with <paramref name="known"/> always all.</summary>
        public static List<JObject> Devices(bool known = false)
        {
            JObject state = Read();
            return state != null && (known || (string)state["radio"] == "on") ? state["devices"].OfType<JObject>().ToList() : new List<JObject>();
        }

        /// <summary>The address as 12 upper-case hex digits.</summary>
        public static string Compact(JObject device) => ((string)device["address"]).Replace(":", string.Empty).ToUpperInvariant();

        /// <summary>The ID Windows gives an association endpoint: the radio's address, then the device's.</summary>
        public static string Id(JObject device) => "Bluetooth#Bluetoothe0:d4:64:0a:1b:2c-" + ((string)device["address"]).ToLowerInvariant();

        public static void SetPaired(string compact, bool paired)
        {
            JObject state = Read();
            state["devices"].OfType<JObject>().First(d => Compact(d) == compact)["paired"] = paired;
            Write(Environment.GetEnvironmentVariable("CAIMAYIN_STUB_BLUETOOTH"), state);
            Read();
        }

        private static JObject Read()
        {
            string path = Environment.GetEnvironmentVariable("CAIMAYIN_STUB_BLUETOOTH");
            if (path == null || !File.Exists(path)) return null;
            JObject state = JObject.Parse(File.ReadAllText(path));
            string machinePath = Environment.GetEnvironmentVariable("CAIMAYIN_STUB_MACHINE");
            if (machinePath == null || !File.Exists(machinePath)) return state;
            JObject machine = JObject.Parse(File.ReadAllText(machinePath));
            var ports = (JArray)machine["devices"];
            bool changed = false;
            foreach (JObject device in state["devices"].OfType<JObject>())
            {
                JObject port = ports.OfType<JObject>().FirstOrDefault(d => ((string)d["id"]).StartsWith("BTHENUM\\", StringComparison.Ordinal)
                                                                          && ((string)d["id"]).Contains("&" + Compact(device) + "_"));
                bool wanted = (bool)device["paired"] && (bool?)device["serial"] == true;
                if (wanted == (port != null)) continue;
                changed = true;
                if (port != null) port.Remove();
                else ports.Add(new JObject
                {
                    ["id"] = "BTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\\7&1B2C3D4E&0&" + Compact(device) + "_C00000000",
                    ["class"] = "Ports", ["name"] = "Standard Serial over Bluetooth link (" + FreeComPort(machine) + ")", ["status"] = "OK",
                    ["present"] = true, ["hardwareIds"] = new JArray("BTHENUM\\{00001101-0000-1000-8000-00805f9b34fb}_LOCALMFG&0002"),
                    ["compatibleIds"] = new JArray(), ["properties"] = new JObject()
                });
            }
            if (changed) Write(machinePath, machine);
            return state;
        }

        /// <summary>
        /// The first COM port from COM5 (past the four the spooler always lists) that no device has and no queue
        /// still prints to: Windows keeps the number of a port in use.
        /// </summary>
        private static string FreeComPort(JObject machine)
        {
            var taken = machine["devices"].Select(d => (string)d["name"] ?? string.Empty)
                .Concat(machine["printers"].Select(p => "(" + ((string)p["port"]).TrimEnd(':') + ")")).ToList();
            int n = 5;
            while (taken.Any(t => t.Contains("(COM" + n + ")"))) n++;
            return "COM" + n;
        }

        /// <summary>Writes beside the file and renames it over, so a reader never sees half a file.</summary>
        private static void Write(string path, JObject value)
        {
            File.WriteAllText(path + ".bt", value.ToString());
            File.Replace(path + ".bt", path, null);
        }
    }
}
