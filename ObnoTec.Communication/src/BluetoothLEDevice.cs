using ObnoTec.Communication.BluetoothLEExceptions;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace ObnoTec.Communication
{
    public class BluetoothLEDevice : BaseBluetoothDevice
    {
        private readonly CancellationToken _cancellationToken;
        private readonly ulong _address;

        /// <summary>
        /// Action that is called during the <see cref="ConnectAsync"/> operation to report current status.
        /// <para>The default value already applies a trace debug output.</para>
        /// <para>This action must be assigned only once at the start of the application.</para>
        /// </summary>
        /// <remarks>Potential Messages: 
        /// <list type="bullet">
        /// <item><description><b>[{Phase: Connection}]</b> Connecting to Bluetooth LE device... </description></item>
        /// <item><description><b>[{Phase: Connection}]</b> Device address: {deviceAddress}. </description></item>
        /// <item><description><b>[{Phase: Connection}]</b> Calling FromBluetoothAddressAsync... </description></item>
        /// <item><description><b>[{Phase: Connection}]</b> Windows BluetoothLEDevice created. DeviceId: {deviceId} </description></item>
        /// <item><description><b>[{Phase: Error}]</b> Failed to create BluetoothLEDevice from address. </description></item>
        /// <item><description><b>[{Phase: Error}]</b> Exception: {exceptionType}: {message} </description></item>
        /// <item><description><b>[{Phase: Error}]</b> Device address: {deviceAddress}. This may be due to the device being out of range, turned off, or not supporting Bluetooth LE. </description></item>
        /// <item><description><b>[{Phase: Discovery}]</b> Getting GATT services... </description></item>
        /// <item><description><b>[{Phase: Discovery}]</b> Service found: {serviceUuid} </description></item>
        /// <item><description><b>[{Phase: Discovery}]</b> Getting characteristics... </description></item>
        /// <item><description><b>[{Phase: Discovery}]</b> Characteristics received. </description></item>
        /// <item><description><b>[{Phase: Initialization}]</b> Initializing BLE notifications... </description></item>
        /// <item><description><b>[{Phase: Connection}]</b> BLE connection established successfully. </description></item>
        /// <item><description><b>[{Phase: Error}]</b> Failed to connect to GATT server. </description></item>
        /// <item><description><b>[{Phase: Error}]</b> Exception: {exceptionType}: {message} </description></item>
        /// <item><description><b>[{Phase: Error}]</b> Device address: {deviceAddress}. </description></item>
        /// <item><description><b>[{Phase: Warning}]</b> Characteristic {characteristicUuid} not found. Status: {status} </description></item>
        /// </list>
        /// </remarks>
        public static Action<string> Log = DefaultLog;

        private static void DefaultLog(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }

        public BluetoothLEDevice(string name, ulong address, CancellationToken cancellationToken)
        {
            _address = address;
            _cancellationToken = cancellationToken;
            SetName(name);
        }

        public override ulong Address => _address;

        /// <summary>
        /// Creates a Bluetooth LE connection to the device.
        /// </summary>
        /// <returns>An instance of <see cref="IConnection"/> connected to the device or <see langword="null"/>.</returns>
        /// <exception cref="BluetoothLEDeviceCreationException">It was not possible to create a valid Bluetooth device connection.</exception>
        public override async Task<IConnection> ConnectAsync()
        {
            Log("[Phase: Connection] Connecting to Bluetooth LE device...");
            Log($"[Phase: Connection] Device address: {_address}.");
            var windowsDevice = (Windows.Devices.Bluetooth.BluetoothLEDevice)null;
            try
            {
                Log($"[Phase: Connection] Calling Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync...");
                windowsDevice = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(_address);
                if (windowsDevice == null)
                {
                    throw new BluetoothLEDeviceCreationException($"FromBluetoothAddressAsync returned null for address {_address}");
                }
                Log($"[Phase: Connection] Windows BluetoothLEDevice created. DeviceId: {windowsDevice.DeviceId}");
            }
            catch (Exception ex)
            {
                Log($"[Phase: Error] Failed to create BluetoothLEDevice from address.");
                Log($"[Phase: Error] Exception: {ex.GetType().Name}: {ex.Message}");
                Log($"[Phase: Error] Device address: {_address}. This may be due to the device being out of range, turned off, or not supporting Bluetooth LE.");
                windowsDevice?.Dispose();
                throw new BluetoothLEDeviceCreationException($"Failed to create BluetoothLEDevice from address {_address}. This may be due to the device being out of range, turned off, or not supporting Bluetooth LE.");
            }
            var service = (GattDeviceService)null;
            try
            {
                //Executed on a Task in order to add a timeout.
                var timeout = TimeSpan.FromSeconds(5);
                Log("[Phase: Discovery] Getting GATT services...");
                var servicesResult = await Common.Helpers.TaskHelper.ExecuteWithTimeoutAsync(
                    ct => windowsDevice.GetGattServicesForUuidAsync(BluetoothLEConstants.ObnotecService).AsTask(ct),
                    timeout, true);
                if (servicesResult.Status != GattCommunicationStatus.Success ||
                    servicesResult.Services.Count == 0)
                {
                    throw new BluetoothLENoService($"Could not find service. Status: {servicesResult.Status}");
                }
                service = servicesResult.Services.First();
                Log($"[Phase: Discovery] Service found: {service.Uuid}");
                Log("[Phase: Discovery] Getting characteristics...");
                var receiveFromCentralCharacteristic = await GetCharacteristicAsync(service,
                    BluetoothLEConstants.ObnotecCharacteristicSendToCentralUuid, timeout);
                var sendToCentralCharacteristic = await GetCharacteristicAsync(service,
                    BluetoothLEConstants.ObnotecCharacteristicReceiveFromCentralUuid, timeout);
                var nameCharacteristic = await GetCharacteristicAsync(service,
                    BluetoothLEConstants.ObnotecCharacteristicNameUuid, timeout);
                Log("[Phase: Discovery] Characteristics received.");
                if (receiveFromCentralCharacteristic == null || sendToCentralCharacteristic == null || nameCharacteristic == null)
                {
                    throw new BluetoothLENoCharacteristic($"Could not find all characteristics.");
                }
                if (!receiveFromCentralCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate) &&
                    !receiveFromCentralCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    throw new BluetoothLENoCharacteristic($"Characteristic does not support notifications.");
                }
                if (!sendToCentralCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) &&
                    !sendToCentralCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                {
                    throw new BluetoothLENoCharacteristic($"Characteristic does not support writing.");
                }
                if (!nameCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                {
                    throw new BluetoothLENoCharacteristic($"Characteristic does not support reading.");
                }
                Log("[Phase: Initialization] Initializing BLE notifications...");
                var connection = new BluetoothLEReader(
                    windowsDevice,
                    service,
                    receiveFromCentralCharacteristic,
                    sendToCentralCharacteristic,
                    nameCharacteristic,
                    _cancellationToken);
                await connection.InitializeBLENotificationsAsync();
                Log("[Phase: Connection] BLE connection established successfully.");
                return connection;
            }
            catch (Exception ex)
            {
                Log($"[Phase: Error] Failed to connect to GATT server.");
                Log($"[Phase: Error] Exception: {ex.GetType().Name}: {ex.Message}");
                Log($"[Phase: Error] Device address: {_address}.");
                service?.Dispose();
                windowsDevice?.Dispose();
                throw;
            }
        }

        private async Task<GattCharacteristic> GetCharacteristicAsync(GattDeviceService service, Guid characteristicUuid, TimeSpan timeout)
        {
            var result = await Common.Helpers.TaskHelper.ExecuteWithTimeoutAsync(
                ct => service.GetCharacteristicsForUuidAsync(characteristicUuid).AsTask(ct), timeout, true);
            if (result.Status != GattCommunicationStatus.Success ||
                result.Characteristics.Count == 0)
            {
                Log($"[Phase: Warning] Characteristic {characteristicUuid} not found. Status: {result.Status}");
                return null;
            }
            return result.Characteristics.First();
        }

        public override string GetName()
        {
            if (HasName)
            {
                if (string.IsNullOrEmpty(Version))
                {
                    return Name + "-" + NorvovioId;
                }
                else
                {
                    return $"{Name}_v{Version}-{NorvovioId}";
                }
            }
            else
            {
                return Name;
            }
        }

        public override void SetName(string name)
        {
            var parsed = ParseName(_address, name);
            NorvovioId = parsed.NorvovioId;
            Name = parsed.Name;
            Version = parsed.Version;
            DeviceType = parsed.DeviceType;
        }

        /// <summary>
        /// Splits a name into ID, name and version.
        /// </summary>
        /// <param name="name">Complete name with structure "Name_v1.2.3-ID" that will be splitted.</param>
        private static BluetoothDeviceIdNameType ParseName(ulong address, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name), "Name parameter cannot be null or empty.");
            }
            var result = new BluetoothDeviceIdNameType();
            var nameArray = name.Split('-');
            result.Name = System.Text.RegularExpressions.Regex.Replace(nameArray[0], "_v.+$", "");
            var versionMatch = System.Text.RegularExpressions.Regex.Match(nameArray[0], "_v.+$");
            var versionRaw = versionMatch.Value;
            if (!string.IsNullOrEmpty(versionRaw))
            {
                result.Version = versionRaw.Substring(2);
            }
            result.NorvovioId = nameArray.Length > 1 ? nameArray[1].ToUpper() : "";
            if (SecondNames.ContainsKey(result.Name))
            {
                result.Name = SecondNames[result.Name];
            }
            if (Enum.TryParse<DeviceType>(result.Name, out var deviceType))
            {
                result.DeviceType = deviceType;
            }
            else
            {
                result.DeviceType = DeviceType.Unknown;
            }
            return result;
        }
    }
}
