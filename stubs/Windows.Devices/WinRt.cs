// Stand-in for the WinRT Bluetooth API (Windows.Devices.Radios, .Enumeration, .Bluetooth, .Bluetooth.Rfcomm)
// that BluetoothRadio.cs calls. These machines have no Windows SDK contracts and no Bluetooth radio.
// Only the called types and members are here; each *Async returns an awaitable Task and answers
// from the stand-in's state (BluetoothState.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Windows.Devices.Radios
{
    public enum RadioKind { Other, WiFi, MobileBroadband, Bluetooth, FM }

    public enum RadioState { Unknown, On, Off, Disabled }

    public sealed class Radio
    {
        public RadioKind Kind { get; internal set; }
        public RadioState State { get; internal set; }

        /// <summary>One Bluetooth radio, on or off; none when the state says "none".</summary>
        public static Task<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            string radio = BluetoothState.Radio;
            // The real API lists every radio the machine has, such as Wi-Fi; this stub only ever
            // returns none or one Bluetooth radio.
            IReadOnlyList<Radio> radios = radio == "none" ? new Radio[0]
                : new[] { new Radio { Kind = RadioKind.Bluetooth, State = radio == "on" ? RadioState.On : RadioState.Off } };
            return Task.FromResult(radios);
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { Unknown, DeviceInterface, DeviceContainer, Device, DeviceInterfaceClass, AssociationEndpoint, AssociationEndpointContainer, AssociationEndpointService }

    public enum DeviceUnpairingResultStatus { Unpaired, AlreadyUnpaired, OperationAlreadyInProgress, AccessDenied, Failed }

    public sealed class DeviceUnpairingResult
    {
        public DeviceUnpairingResultStatus Status { get; internal set; }
    }

    public sealed class DeviceInformationPairing
    {
        internal string Compact { get; set; }

        public bool IsPaired { get; internal set; }

        /// <summary>Unpairs the device in the state, which also takes its COM port away.</summary>
        public Task<DeviceUnpairingResult> UnpairAsync()
        {
            if (!BluetoothState.Devices(true).Any(d => BluetoothState.Compact(d) == Compact && (bool)d["paired"]))
                return Task.FromResult(new DeviceUnpairingResult { Status = DeviceUnpairingResultStatus.AlreadyUnpaired });
            BluetoothState.SetPaired(Compact, false);
            IsPaired = false;
            return Task.FromResult(new DeviceUnpairingResult { Status = DeviceUnpairingResultStatus.Unpaired });
        }
    }

    public sealed class DeviceInformation
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public IReadOnlyDictionary<string, object> Properties { get; internal set; }
        public DeviceInformationPairing Pairing { get; internal set; }

        /// <summary>Every classic Bluetooth device in the state (the only query the program makes), paired or in range.</summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // aqsFilter, additionalProperties and kind are ignored here, while the real API
            // applies the AQS filter; every device in the state is returned.
            IReadOnlyList<DeviceInformation> found = BluetoothState.Devices().Select(From).ToList();
            return Task.FromResult(found);
        }

        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            JObject device = BluetoothState.Devices(true).FirstOrDefault(d => BluetoothState.Id(d) == deviceId);
            // Windows answers an unknown ID with an error, not with null.
            if (device == null) throw new ArgumentException("Element not found: " + deviceId);
            return Task.FromResult(From(device));
        }

        internal static DeviceInformation From(JObject device)
        {
            return new DeviceInformation
            {
                Id = BluetoothState.Id(device),
                Name = (string)device["name"],
                Properties = new Dictionary<string, object>
                {
                    ["System.Devices.Aep.IsPaired"] = (bool)device["paired"],
                    ["System.Devices.Aep.DeviceAddress"] = ((string)device["address"]).ToLowerInvariant(),
                    ["System.Devices.Aep.Bluetooth.Cod.Major"] = (int?)device["major"]
                },
                Pairing = new DeviceInformationPairing { Compact = BluetoothState.Compact(device), IsPaired = (bool)device["paired"] }
            };
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    using Windows.Devices.Bluetooth.Rfcomm;
    using Windows.Devices.Enumeration;

    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothError { Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError, DisabledByPolicy, NotSupported, DisabledByUser, ConsentRequired, TransportNotSupported }

    public sealed class BluetoothDevice : IDisposable
    {
        private bool _serial;

        public string Name { get; internal set; }
        public DeviceInformation DeviceInformation { get; internal set; }

        public static Task<BluetoothDevice> FromIdAsync(string deviceId)
        {
            return Task.FromResult(Find(d => BluetoothState.Id(d) == deviceId));
        }

        public static Task<BluetoothDevice> FromBluetoothAddressAsync(ulong address)
        {
            return Task.FromResult(Find(d => BluetoothState.Compact(d) == address.ToString("X12")));
        }

        /// <summary>The device's serial-port service, when it has one; the radio must be on to ask.</summary>
        public Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode)
        {
            bool on = BluetoothState.Radio == "on";
            // cacheMode is ignored; the real API can answer Cached from its cache and Uncached by
            // asking the device.
            return Task.FromResult(new RfcommDeviceServicesResult
            {
                Error = on ? BluetoothError.Success : BluetoothError.RadioNotAvailable,
                Services = on && _serial && serviceId == RfcommServiceId.SerialPort ? new[] { new RfcommDeviceService() } : new RfcommDeviceService[0]
            });
        }

        /// <summary>
        /// Empty here, while the real BluetoothDevice releases its underlying device object on
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        private static BluetoothDevice Find(Func<JObject, bool> match)
        {
            JObject device = BluetoothState.Devices().FirstOrDefault(match);
            return device == null ? null : new BluetoothDevice
            {
                Name = (string)device["name"], DeviceInformation = DeviceInformation.From(device), _serial = (bool?)device["serial"] == true
            };
        }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        public static RfcommServiceId SerialPort { get; } = new RfcommServiceId();
    }

    /// <summary>
    /// Has no members, unlike the real RfcommDeviceService, which exposes the connection details of
    /// the service.
    /// </summary>
    public sealed class RfcommDeviceService
    {
    }

    public sealed class RfcommDeviceServicesResult
    {
        public Windows.Devices.Bluetooth.BluetoothError Error { get; internal set; }
        public IReadOnlyList<RfcommDeviceService> Services { get; internal set; }
    }
}
