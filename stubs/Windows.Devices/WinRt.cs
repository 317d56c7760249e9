// Stand-in for the WinRT Bluetooth API (Windows.Devices.Radios, .Enumeration, .Bluetooth, .Bluetooth.Rfcomm)
// that BluetoothRadio.cs calls. These machines have no Windows SDK contracts and no Bluetooth radio
// (DESIGN §3.3). Only the called types and members are here; each *Async returns an awaitable Task.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Devices.Radios
{
    public enum RadioKind { Other, WiFi, MobileBroadband, Bluetooth, FM }

    public enum RadioState { Unknown, On, Off, Disabled }

    public sealed class Radio
    {
        public RadioKind Kind { get; internal set; }
        public RadioState State { get; internal set; }

        public static Task<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            throw new NotImplementedException("bt");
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
        public bool IsPaired { get; internal set; }

        public Task<DeviceUnpairingResult> UnpairAsync()
        {
            throw new NotImplementedException("bt");
        }
    }

    public sealed class DeviceInformation
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public IReadOnlyDictionary<string, object> Properties { get; internal set; }
        public DeviceInformationPairing Pairing { get; internal set; }

        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            throw new NotImplementedException("bt");
        }

        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            throw new NotImplementedException("bt");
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
        public string Name { get; internal set; }
        public DeviceInformation DeviceInformation { get; internal set; }

        public static Task<BluetoothDevice> FromIdAsync(string deviceId)
        {
            throw new NotImplementedException("bt");
        }

        public static Task<BluetoothDevice> FromBluetoothAddressAsync(ulong address)
        {
            throw new NotImplementedException("bt");
        }

        public Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode)
        {
            throw new NotImplementedException("bt");
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        public static RfcommServiceId SerialPort { get; } = new RfcommServiceId();
    }

    public sealed class RfcommDeviceService
    {
    }

    public sealed class RfcommDeviceServicesResult
    {
        public Windows.Devices.Bluetooth.BluetoothError Error { get; internal set; }
        public IReadOnlyList<RfcommDeviceService> Services { get; internal set; }
    }
}
