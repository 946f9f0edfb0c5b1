/*
 * Watches Windows Plug and Play devices through WMI and keeps one preferred Bluetooth adapter
 * active, and also runs classic Bluetooth discovery that returns only medical-class devices.
 * Monitoring fills a shared dictionary of Bluetooth adapters, updates it from WMI events, and
 * applies enable/disable rules through a named-pipe service channel. All monitoring state is
 * guarded by one lock. StartDeviceMonitoring must run before any rule can call the channel.
 * Discovery runs inside a separate AppDomain so that it can be given a timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace ObnoTec.Communication
{
    public static class BluetoothClassicUtility
    {
        public static readonly TimeSpan InquiryLength = TimeSpan.FromSeconds(3);

        public static readonly int ReceiveTimeout = 1000;

        /// <summary>
        /// Checks whether a Bluetooth radio device is present.
        /// </summary>
        /// <returns>true when a Bluetooth radio device is present, otherwise false.</returns>
        public static bool IsBluetoothAvailable()
        {
            return BluetoothRadio.Default != null;
        }

        /// <summary>
        /// Each call makes a new scan bound to the token. A msTimeout of -1 makes the delay
        /// infinite, so the call waits until discovery ends or the token is cancelled.
        /// </summary>
        public static async Task<(string Name, ulong Address)[]> GetDevicesAsync(int msTimeout = -1, CancellationToken token = default)
        {
            var execution = new BtClassicScanExecution(token);
            return await execution.DiscoverDevicesAsync(msTimeout);
        }

        public static (string Name, ulong Address)[] GetDevices(int msTimeout = -1)
        {
            // Running the async method on the thread pool means its continuations do not need the
            // caller's synchronization context while the caller blocks on GetResult.
            return Task.Run(() => GetDevicesAsync(msTimeout)).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        #region StickDetection
        private const string pipeUri = "net.pipe://localhost/Verity.BluetoothHelperServicePipe";

        private static readonly object deviceLocker = new object();
        /// <summary>
        /// Holds only entries whose IsBluetooth is true, keyed by DeviceID. It is read and written
        /// only under deviceLocker.
        /// </summary>
        private static readonly Dictionary<string, UsbBluetoothDevice> devices = new Dictionary<string, UsbBluetoothDevice>();
        /// <summary>
        /// Acts as a debounce: each Bluetooth event restarts it, so the change callback and the
        /// rules run 1000 ms after the last event of a burst.
        /// </summary>
        private static readonly System.Timers.Timer timer = new System.Timers.Timer(1000);
        private static ManagementEventWatcher watcher;
        private static Action<IEnumerable<UsbBluetoothDevice>> devicesChange;
        private static ChannelFactory<IBluetoothHelperService> pipeFactory;
        private static IBluetoothHelperService channel;

        static BluetoothClassicUtility()
        {
            // The handler is attached once per process, so restarting monitoring never attaches it
            // twice.
            timer.Elapsed += TimerElapsed;
        }

        /// <summary>
        /// Starts device monitoring.
        /// </summary>
        /// <param name="change">Executed if the device change.</param>
        public static void StartDeviceMonitoring(Action<IEnumerable<UsbBluetoothDevice>> change = null)
        {
            lock (deviceLocker)
            {
                // Clears any earlier watcher, devices and channel first. Monitor locks are
                // reentrant, so Stop's nested lock on the same object does not block.
                StopDeviceMonitoring();
                devicesChange = change;
                // WITHIN 10 makes WMI poll every 10 seconds, so creation, deletion and
                // modification events can arrive up to that late.
                watcher = new ManagementEventWatcher("SELECT * FROM __InstanceOperationEvent WITHIN 10 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                watcher.EventArrived += EventArrived;
                watcher.Start();
                // The channel must exist before UpdateDevices below, because the rules can call
                // SetDeviceEnabled at once.
                pipeFactory = new ChannelFactory<IBluetoothHelperService>(new NetNamedPipeBinding(), new EndpointAddress(pipeUri));
                channel = pipeFactory.CreateChannel();
                // Inital devices
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                {
                    foreach (ManagementBaseObject queryObj in searcher.Get())
                    {
                        if (queryObj["ClassGuid"] == null) continue;
                        var device = new UsbBluetoothDevice(queryObj);
                        if (device.IsBluetooth)
                        {
                            devices.Add(device.DeviceID, device);
                        }
                    }
                }
                // Applies the rules to the initial snapshot. The change callback is not called
                // here, only from TimerElapsed.
                UpdateDevices();
            }
        }

        /// <summary>
        /// Stops device monitoring.
        /// </summary>
        public static void StopDeviceMonitoring()
        {
            lock (deviceLocker)
            {
                // A null watcher means monitoring is not running, so repeated Stop calls do
                // nothing.
                if (watcher != null)
                {
                    devicesChange = null;
                    watcher.Dispose();
                    watcher = null;
                    devices.Clear();
                    timer.Stop();
                    pipeFactory.Close();
                    channel = null;
                }
            }
        }

        private static void EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                lock (deviceLocker)
                {
                    // Runs on a WMI thread. Any exception in here is swallowed, so one bad event
                    // cannot end monitoring.
                    var ci = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                    var eventType = e.NewEvent.ClassPath.ClassName;
                    var device = new UsbBluetoothDevice(ci);
                    if (device.IsBluetooth)
                    {
                        // Deletion removes the entry. Creation and modification both overwrite it
                        // by DeviceID, so its error code stays current.
                        if (eventType == "__InstanceDeletionEvent")
                        {
                            devices.Remove(device.DeviceID);
                        }
                        else
                        {
                            devices[device.DeviceID] = device;
                        }
                        // Stop followed by Start resets the countdown to the full interval.
                        timer.Stop();
                        timer.Start();
                    }
                }
            }
            catch
            {
            }
        }


        private static void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (deviceLocker)
            {
                if (devicesChange != null)
                {
                    // Passes the dictionary's live Values view, and the callback runs while the
                    // lock is held.
                    devicesChange(devices.Values);
                }
                UpdateDevices();
                // The timer auto-resets by default, so it is stopped here to fire once per burst.
                timer.Stop();
            }
        }

        /// <summary>
        /// Called only while deviceLocker is held. Worked example: with one of our sticks disabled
        /// and one other adapter active, the first rule disables the other adapter and the second
        /// rule works on our stick. With no stick of ours and every other adapter inactive, only
        /// the first other adapter is acted on.
        /// </summary>
        private static void UpdateDevices()
        {
            var allDevices = devices.Values;
            var sticks = allDevices.Where(x => x.IsOurStick).ToList();
            var other = allDevices.Where(x => !x.IsOurStick).ToList();
            var activeSticks = sticks.Where(x => x.ConfigManagerErrorCode == 0).ToList();
            var activeOthers = other.Where(x => x.ConfigManagerErrorCode == 0).ToList();
            // Disable other sticks if our stick is present
            if (sticks.Count > 0 && activeOthers.Count > 0)
            {
                activeOthers.ForEach(d => SetDeviceEnabled(d.ClassGuid, d.DeviceID, false));
            }
            // Enable our stick if our stick is not active
            if (sticks.Count > 0 && activeSticks.Count == 0)
            {
                EnableDevice(sticks.First(), "our");
            }
            // Enable other stick if our stick and other stick not active and other stick exsist
            if (sticks.Count == 0 && activeOthers.Count == 0 && other.Count > 0)
            {
                EnableDevice(other.First(), "other");
            }
        }

        /// <summary>
        /// Error code 22 is Win32_PnPEntity's "disabled" state and gets an enable. Code 10 gets a
        /// disable instead, so its enable waits for a later pass that sees 22. Any other code
        /// changes nothing.
        /// </summary>
        private static void EnableDevice(UsbBluetoothDevice d, string type)
        {
            // disable device if enabled
            if (d.ConfigManagerErrorCode == 10)
            {
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, false);
            }
            // enable device
            else if (d.ConfigManagerErrorCode == 22)
            {
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, true);
            }
        }


        #region DevManViewBackend
        private static void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable)
        {
            // Channel is null until StartDeviceMonitoring runs and again after a stop, so this
            // works only while monitoring is active.
            channel.SetDeviceEnabled(classGuid, instanceId, enable);
        }

        #endregion

        #endregion

        private class BtClassicScanExecution
        {
            private CancellationToken cancellationToken;

            public BtClassicScanExecution(CancellationToken cancellationToken)
            {
                this.cancellationToken = cancellationToken;
            }

            public async Task<(string Name, ulong Address)[]> DiscoverDevicesAsync(int msTimeout = -1)
            {
                // A token that is already cancelled throws here, before any AppDomain is created.
                cancellationToken.ThrowIfCancellationRequested();
                AppDomain domain = null;
                try
                {
                    // The scan code runs in this domain. Its result comes back through the
                    // domain's data slot, not as a task result.
                    domain = AppDomain.CreateDomain("BtScanExecution");
                    var scan = Task.Run(() =>
                    {
                        domain.DoCallBack(() =>
                        {
                            var discoveredDevices = Enumerable.Empty<(string Name, ulong Address)>().ToArray();
                            try
                            {
                                using (var client = new BluetoothClient())
                                {
                                    // Only devices whose class of device is Medical are kept. Each
                                    // is mapped to its name and its address as a 64-bit number.
                                    discoveredDevices = client.DiscoverDevices().Where(x => x.ClassOfDevice.Device == DeviceClass.Medical).ToArray().Select(x => (Name: x.DeviceName, Address: x.DeviceAddress.ToUInt64())).ToArray();
                                }
                            }
                            catch (PlatformNotSupportedException)
                            {
                                // This is ok eg. no bluetooth
                            }
                            catch
                            {
                            }
                            // An empty array is stored even when discovery throws, so a null
                            // result further on means the scan never finished.
                            AppDomain.CurrentDomain.SetData("Result", discoveredDevices);
                        });
                    }, cancellationToken);
                    try
                    {
                        // Waits for whichever ends first, the delay or the scan. Cancelling the
                        // delay throws, and the catch ignores it, so the code goes on to read
                        // whatever result exists.
                        await Task.WhenAny(Task.Delay(msTimeout, cancellationToken), scan).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    // Read across the domain boundary. If the timeout won, the slot is still empty
                    // and an empty array is returned.
                    var result = domain.GetData("Result");
                    if (result == null)
                    {
                        return Enumerable.Empty<(string Name, ulong Address)>().ToArray();
                    }
                    return ((string Name, ulong Address)[])result;
                }
                finally
                {
                    // Unloading aborts the threads still running in the domain, which is what ends
                    // a discovery that outlived the timeout.
                    if (domain != null) AppDomain.Unload(domain);
                }
            }
        }
    }
}
