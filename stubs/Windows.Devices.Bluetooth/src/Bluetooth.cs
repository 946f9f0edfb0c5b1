// Stand-in for the WinRT Windows.Devices.Bluetooth (Bluetooth LE) API, which no package serves for
// net48. Only the types and members 002's BluetoothLEDevice, BluetoothLEReader and BluetoothLEScan
// use. The adapter sees one simulated device (see SimulatedDevice.cs). Not the Windows API.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        public bool IsLowEnergySupported => true;

        /// <summary>
        /// Always gives an adapter that reports Bluetooth LE support, whereas Windows gives null
        /// when the machine has no Bluetooth adapter.
        /// </summary>
        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
            => AsyncOperation<BluetoothAdapter>.FromResult(new BluetoothAdapter());
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly GattDeviceService service;

        private BluetoothLEDevice()
        {
            service = new GattDeviceService(SimulatedDevice.ServiceUuid);
        }

        public string DeviceId => "BluetoothLE#" + BluetoothAddress.ToString("x12");

        public string Name => SimulatedDevice.Name;

        public ulong BluetoothAddress => SimulatedDevice.Address;

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
            => AsyncOperation<BluetoothLEDevice>.FromResult(bluetoothAddress == SimulatedDevice.Address ? new BluetoothLEDevice() : null);

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
            => AsyncOperation<GattDeviceServicesResult>.FromResult(new GattDeviceServicesResult(
                service.Uuid == serviceUuid ? new[] { service } : new GattDeviceService[0]));

        public void Dispose() => service.Dispose();
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2,
    }

    public enum GattWriteOption
    {
        WriteWithoutResponse = 1,
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        /// <summary>
        /// Status is always Success in this stub, while Windows can report Unreachable,
        /// ProtocolError or AccessDenied.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status => GattCommunicationStatus.Success;

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly GattCharacteristic[] characteristics;
        private readonly SimulatedDevice device = new SimulatedDevice();

        internal GattDeviceService(Guid uuid)
        {
            Uuid = uuid;
            characteristics = new[]
            {
                new GattCharacteristic(SimulatedDevice.SendToCentralUuid, GattCharacteristicProperties.Notify, device),
                new GattCharacteristic(SimulatedDevice.ReceiveFromCentralUuid, GattCharacteristicProperties.WriteWithoutResponse, device),
                new GattCharacteristic(SimulatedDevice.NameUuid, GattCharacteristicProperties.Read, device),
            };
        }

        public Guid Uuid { get; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
            => AsyncOperation<GattCharacteristicsResult>.FromResult(new GattCharacteristicsResult(
                characteristics.Where(c => c.Uuid == characteristicUuid).ToArray()));

        public void Dispose() => device.Stop();
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(Windows.Storage.Streams.IBuffer value)
        {
            CharacteristicValue = value;
        }

        public Windows.Storage.Streams.IBuffer CharacteristicValue { get; }
    }

    public sealed class GattCharacteristic
    {
        private readonly SimulatedDevice device;

        internal GattCharacteristic(Guid uuid, GattCharacteristicProperties properties, SimulatedDevice device)
        {
            Uuid = uuid;
            CharacteristicProperties = properties;
            this.device = device;
        }

        public Guid Uuid { get; }

        public GattCharacteristicProperties CharacteristicProperties { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            // Unlike Windows, which writes the descriptor on the remote device, this stub stops
            // the simulated device on None, starts it on any other value, and always returns
            // Success.
            if (clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.None)
                device.Stop();
            else
                device.Start(data => ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new Windows.Storage.Streams.Buffer(data))));
            return AsyncOperation<GattCommunicationStatus>.FromResult(GattCommunicationStatus.Success);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(Windows.Storage.Streams.IBuffer value, GattWriteOption writeOption)
        {
            // Ignores writeOption and only accepts the stub's own Buffer type, so any other
            // IBuffer throws InvalidCastException, unlike Windows, which takes any IBuffer.
            device.Received(((Windows.Storage.Streams.Buffer)value).Data);
            return AsyncOperation<GattCommunicationStatus>.FromResult(GattCommunicationStatus.Success);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    [Flags]
    public enum BluetoothLEAdvertisementFlags : uint
    {
        None = 0,
        GeneralDiscoverableMode = 2,
        ClassicNotSupported = 4,
    }

    public enum BluetoothLEScanningMode
    {
        Active = 1,
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Aborted = 4,
    }

    public sealed class BluetoothLEAdvertisement
    {
        public BluetoothLEAdvertisementFlags? Flags { get; set; }

        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public sealed class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; set; } = new BluetoothLEAdvertisement();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong address)
        {
            BluetoothAddress = address;
        }

        public ulong BluetoothAddress { get; }
    }

    /// <summary>Advertises the simulated device once a second while started, if it passes the filter.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private readonly BluetoothLEAdvertisementFilter filter;
        private System.Threading.Timer timer;

        public BluetoothLEAdvertisementWatcher(BluetoothLEAdvertisementFilter advertisementFilter)
        {
            filter = advertisementFilter;
        }

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            var uuids = filter.Advertisement.ServiceUuids;
            var flags = filter.Advertisement.Flags ?? BluetoothLEAdvertisementFlags.None;
            // The filter is checked once at Start, and its Flags only as a subset of the simulated
            // flags; a match then gets an advertisement every second from a timer, while Windows
            // raises Received for each advertisement heard.
            if ((uuids.Count == 0 || uuids.Contains(SimulatedDevice.ServiceUuid)) && (SimulatedDevice.Flags & flags) == flags)
            {
                timer = new System.Threading.Timer(_ => Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(SimulatedDevice.Address)), null, 0, 1000);
            }
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }
    }
}
