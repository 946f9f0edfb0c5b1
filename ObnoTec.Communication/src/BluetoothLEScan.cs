/*
 * Keeps a list of nearby devices that advertise the ObnoTec service. Initialize builds a filtered,
 * active advertisement watcher whose Received handler only pushes each sender address into a
 * ten-slot channel. It also starts a background loop that drains the channel, resolves each
 * address to a device and records the device's name and the time it was seen. Devices returns the
 * devices seen in the last 20 seconds. Initialize must run before StartScan or StopScan, and
 * IsBluetoothAvailable gates scanning on the OS version and on LE support in the default adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace ObnoTec.Communication
{
    public static class BluetoothLEScan
    {
        /// <summary>
        /// Seconds after the last advertisement during which a device still counts as present.
        /// </summary>
        private const int AvailableTimeout = 20;

        private static BluetoothLEAdvertisementWatcher _watcher;
        private static bool? _isBluetoothAvailable;
        /// <summary>
        /// Both dictionaries share keys because every write sets the name and the time together, so
        /// the _lastSeen[x.Key] lookup below always finds an entry.
        /// </summary>
        private static readonly Dictionary<ulong, string> _deviceCache;
        private static readonly Dictionary<ulong, DateTime> _lastSeen;

        /// <summary>
        /// Separates the Received event from the slow device lookup: the event only writes an
        /// address, and when ten addresses are waiting the oldest is dropped instead of blocking.
        /// </summary>
        private static readonly Channel<ulong> _detectedDevicesAdvertisementChannel;

        private static bool _isInitialized;

        private static Task OnAdvertisementReceivedAsync(
            BluetoothLEAdvertisementWatcher watcher,
            BluetoothLEAdvertisementReceivedEventArgs e)
        {
            // TryWrite on a bounded DropOldest channel does not block, so the event handler
            // returns at once.
            _detectedDevicesAdvertisementChannel.Writer.TryWrite(e.BluetoothAddress);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Example with AvailableTimeout 20: a device seen 19 s ago is listed and one seen 25 s ago
        /// is not. Old entries stay cached and reappear if the device advertises again; ToList
        /// returns a snapshot.
        /// </summary>
        private static IEnumerable<(ulong Address, string Name)> GetAvailableCachedDevices(DateTime now)
        {
            return _deviceCache
                .Where(x => (now - _lastSeen[x.Key]).TotalSeconds < AvailableTimeout)
                .Select(x => (x.Key, x.Value)).ToList();
        }

        /// <summary>
        /// Runs on the task started by Initialize. The writer is never completed in this class, so
        /// the outer loop keeps waiting for the life of the process.
        /// </summary>
        private static async Task ProcessDetectedDeviceAdvertisement()
        {
            var reader = _detectedDevicesAdvertisementChannel.Reader;

            while (await reader.WaitToReadAsync())
            {
                while (reader.TryRead(out var advertisementAddress))
                {
                    // Resolved again for each advertisement, so a repeated address refreshes both
                    // the name and the time seen.
                    Windows.Devices.Bluetooth.BluetoothLEDevice device = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(advertisementAddress);
                    // Null results and devices without a name are skipped and never appear in
                    // Devices.
                    if (device is object && !string.IsNullOrEmpty(device.Name))
                    {
                        _deviceCache[device.BluetoothAddress] = device.Name;
                        _lastSeen[device.BluetoothAddress] = DateTime.Now;
                    }
                }
            }
        }

        public static IEnumerable<(ulong, string)> Devices
        {
            get
            {
                return GetAvailableCachedDevices(DateTime.Now);
            }
        }

        /// <summary>
        /// Gets the default adapter synchronously, blocking until the WinRT call ends. Only a true
        /// answer is reused: a stored false or null makes GetValueOrDefault false, so the adapter
        /// is queried again on the next call.
        /// </summary>
        private static bool IsBluetoothAvailableWinrtCheck
        {
            get
            {
                // will fail if it has been disabled
                try
                {
                    if (!_isBluetoothAvailable.GetValueOrDefault())
                    {
                        BluetoothAdapter defaultAdapter = BluetoothAdapter.GetDefaultAsync().AsTask().GetAwaiter().GetResult();
                        if(defaultAdapter is null)
                        {
                            _isBluetoothAvailable = false;
                        }
                        else
                        {
                            _isBluetoothAvailable = defaultAdapter.IsLowEnergySupported;
                        }                  
                    }

                    // Both branches above assign a value whenever the stored one is not true, so
                    // the cast never meets null here.
                    return (bool)_isBluetoothAvailable;
                }
                catch (Exception)
                {
                    // Any failure stores false, and because false is not reused the next call
                    // queries again.
                    _isBluetoothAvailable = false;
                    return false;
                }
            }
        }

        public static bool IsBluetoothAvailable
        {
            get
            {
                try
                {
                    // Versions below 6.2, such as 6.1, return false before any WinRT type is
                    // touched; 6.2 and later go on to the adapter check.
                    bool isWindows7 = false;

                    // in earlier OS, BluetoothLE usage is not required.
                    // It will just try to find BluetoothLE dlls and fail   
                    if (Environment.OSVersion.Version.Major < 6 ||
                        (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 2))
                    {
                        isWindows7 = true;
                        // Stores false only when nothing was stored yet; the early return below
                        // does not depend on it.
                        if (!_isBluetoothAvailable.HasValue)
                        {
                            _isBluetoothAvailable = false;
                        }
                    }

                    if (isWindows7)
                    {
                        return false;
                    }

                    return IsBluetoothAvailableWinrtCheck;
                }
                catch (Exception)
                {
                    _isBluetoothAvailable = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns silently when Bluetooth is unavailable and starts the watcher only from Created
        /// or Stopped, so calling again while it runs does nothing; any exception from Start is
        /// swallowed.
        /// </summary>
        public static void StartScan()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("BluetoothLEScan is not initialized");
            }

            if (!IsBluetoothAvailable)
            {
                return;
            }

            if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Created ||
                _watcher.Status == BluetoothLEAdvertisementWatcherStatus.Stopped)
            {
                try
                {
                    _watcher.Start();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Stops only a running watcher; unlike StartScan, it does not check availability.
        /// </summary>
        public static void StopScan()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("BluetoothLEScan is not initialized");
            }

            if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                _watcher.Stop();
            }
        }

        /// <summary>
        /// Second and later calls return at once, so the watcher and the background loop are
        /// created only once.
        /// </summary>
        public static void Initialize()
        {
            if (_isInitialized)
            {
                return;                
            }

            // Only advertisements that carry these flags and the service UUID added below reach
            // the Received handler.
            var deviceWatcherFilter = new BluetoothLEAdvertisementFilter
            {
                Advertisement = new BluetoothLEAdvertisement
                {
                    Flags = BluetoothLEAdvertisementFlags.GeneralDiscoverableMode | BluetoothLEAdvertisementFlags.ClassicNotSupported
                }
            };

            deviceWatcherFilter.Advertisement.ServiceUuids.Add(BluetoothLEConstants.ObnotecService);

            _watcher = new BluetoothLEAdvertisementWatcher(deviceWatcherFilter);
            // Active scanning also requests scan responses, which can carry extra advertisement
            // data.
            _watcher.ScanningMode = BluetoothLEScanningMode.Active;

            _watcher.Received += (w, e) => OnAdvertisementReceivedAsync(w, e);

            // Not awaited, so Initialize returns while the loop waits for the first address.
            Task.Run(() => ProcessDetectedDeviceAdvertisement());

            // Set last, so StartScan and StopScan refuse to run until the watcher exists.
            _isInitialized = true;
        }

        /// <summary>
        /// Creates the caches and the single-reader, single-writer channel before any member is
        /// used, so Initialize only has to build the watcher.
        /// </summary>
        static BluetoothLEScan()
        {
            _isBluetoothAvailable = null;
            _deviceCache = new Dictionary<ulong, string>();
            _lastSeen = new Dictionary<ulong, DateTime>();
            _detectedDevicesAdvertisementChannel = Channel.CreateBounded<ulong>(
                new BoundedChannelOptions(10)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleReader = true,
                    SingleWriter = true
                });

            _isInitialized = false;
        }
    }
}
