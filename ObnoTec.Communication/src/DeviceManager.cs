namespace ObnoTec.Communication
{
	using ObnoTec.Communication.Exceptions;
	using ObnoTec.Communication.Protocols;
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Net.Sockets;
	using System.Threading;
	using System.Threading.Tasks;

	public class DeviceManager : NotifyPropertyChanged
	{
		#region Attributes
		private Device _device;
		private Device _secondDevice;
		private Version _driverVersion;
		private BaseDevice _connectedDevice;
		private bool _useBluetooth;
		private bool _bluetoothClassicDisabled;
		private bool _bluetoothLEDisabled;
		private string _portName;
		private bool _isRunning;
		private bool _isPortInUse;
		private bool _isDriverChecked;
		private bool _isConnected;
		private bool _isBluetooth;
		private bool _hasBluetooth;
		private bool _hasUsbStick;
		private bool _usbSerialDevicesEnabled;
		private bool experimental;
		public Action<Exception> HandleError;
		private Thread driverThread;
		private CancellationTokenSource bluetoothTaskCts;
		private CancellationTokenSource manageDeviceConnectionsTaskCts;
		private object connectionLocker = new object();
		private object usbCheckedLocker = new object();
		private BaseBluetoothDevice connectIfSeenDevice;
		private IDeviceService service;
		private bool usbChecked;
		private bool disconnect;
		#endregion

		#region Acccessors
		public bool IsRunning
		{
			get
			{
				return _isRunning;
			}
			set
			{
				if (_isRunning != value)
				{
					_isRunning = value;
					NotifyChange(() => this.IsRunning);
				}
			}
		}

		public bool IsPortInUse
		{
			get
			{
				return _isPortInUse;
			}
			set
			{
				if (_isPortInUse != value)
				{
					_isPortInUse = value;
					NotifyChange(() => this.IsPortInUse);
				}
			}
		}

		public string PortName
		{
			get
			{
				return _portName;
			}
			set
			{
				if (_portName != value)
				{
					_portName = value;
					NotifyChange(() => this.PortName);
				}
			}
		}

		public bool IsSearchingForBluetooth
		{
			get { return HasBluetooth && !IsConnected; }
		}

		public bool ShouldShowConnectivityMessage
		{
			get { return HasBluetooth && !IsConnected && BluetoothDevices.Count == 0; }
		}

		public bool IsConnectedToBluetooth
		{
			get { return IsConnected && IsBluetooth; }
		}

		public bool IsConnected
		{
			get
			{
				return _isConnected;
			}
			set
			{
				if (_isConnected != value)
				{
					_isConnected = value;
					NotifyChange(() => this.IsConnected);
					NotifyChange(() => this.IsSearchingForBluetooth);
					NotifyChange(() => this.IsConnectedToBluetooth);
					NotifyChange(() => this.ShouldShowConnectivityMessage);
				}
			}
		}

		public bool IsBluetooth
		{
			get
			{
				return _isBluetooth;
			}
			set
			{
				if (_isBluetooth != value)
				{
					_isBluetooth = value;
					NotifyChange(() => this.IsBluetooth);
					NotifyChange(() => this.IsConnectedToBluetooth);
				}
			}
		}

		public bool HasBluetooth
		{
			get
			{
				return _hasBluetooth;
			}
			set
			{
				if (_hasBluetooth != value)
				{
					_hasBluetooth = value;
					NotifyChange(() => this.HasBluetooth);
					NotifyChange(() => this.IsSearchingForBluetooth);
					NotifyChange(() => this.ShouldShowConnectivityMessage);
				}
			}
		}

		public bool HasUsbStick
		{
			get
			{
				return _hasUsbStick;
			}
			set
			{
				if (_hasUsbStick != value)
				{
					_hasUsbStick = value;
					NotifyChange(() => this.HasUsbStick);
				}
			}
		}

		public bool UseBluetooth
		{
			get
			{
				return _useBluetooth;
			}
			set
			{
				if (_useBluetooth != value)
				{
					_useBluetooth = value;
					NotifyChange(() => this.UseBluetooth);
				}
			}
		}

		public bool BluetoothClassicDisabled
		{
			get
			{
				return _bluetoothClassicDisabled;
			}
			set
			{
				if (_bluetoothClassicDisabled != value)
				{
					_bluetoothClassicDisabled = value;
					NotifyChange(() => this.BluetoothClassicDisabled);
				}
			}
		}

		public bool BluetoothLEDisabled
		{
			get
			{
				return _bluetoothLEDisabled;
			}
			set
			{
				if (_bluetoothLEDisabled != value)
				{
					_bluetoothLEDisabled = value;
					NotifyChange(() => this.BluetoothLEDisabled);
				}
			}
		}

		public bool IsDriverInstalled
		{
			get { return DriverVersion != null;  }
		}

		public bool IsDriverChecked
		{
			get
			{
				return _isDriverChecked;
			}
			set
			{
				if (_isDriverChecked != value)
				{
					_isDriverChecked = value;
					NotifyChange(() => this.IsDriverChecked);
				}
			}
		}

		/// <summary>
		/// Gets or sets the driver version.
		/// </summary>
		/// <value>
		/// The driver version.
		/// </value>
		public Version DriverVersion
		{
			get
			{
				return _driverVersion;
			}
			set
			{
				if (_driverVersion != value)
				{
					_driverVersion = value;
					NotifyChange(() => this.DriverVersion);
					NotifyChange(() => this.IsDriverInstalled);
				}
			}
		}

		public ObservableCollection<BaseBluetoothDevice> BluetoothDevices
		{
			get;
			private set;
		}

		public ObservableCollection<Device> Devices
		{
			get;
			private set;
		}

		public BaseDevice ConnectedDevice
		{
			get
			{
				return _connectedDevice;
			}
			private set
			{
				if (_connectedDevice != value)
				{
					_connectedDevice = value;
					NotifyChange(() => this.ConnectedDevice);
				}
			}
		}

		public Device Device
		{
			get
			{
				return _device;
			}
			private set
			{
				if (_device != value)
				{
					_device = value;
					NotifyChange(() => Device);
				}
			}
		}

		public Device SecondDevice
		{
			get
			{
				return _secondDevice;
			}
			private set
			{
				if (_secondDevice != value)
				{
					_secondDevice = value;
					NotifyChange(() => SecondDevice);
				}
			}
		}

		public bool UsbSerialDevicesEnabled
		{
			get
			{
				return _usbSerialDevicesEnabled;
			}
			set
			{
				if (_usbSerialDevicesEnabled != value)
				{
					_usbSerialDevicesEnabled = value;
					NotifyChange(() => this.UsbSerialDevicesEnabled);
				}
			}
		}
		#endregion

		public DeviceManager(IDeviceService service, bool experimental = false)
		{
			this.service = service;
			this.experimental = experimental;
			if (experimental)
			{
				Device = null;
				SecondDevice = null;
			}
			else
			{
				Device = new Device();
				SecondDevice = new Device();
			}
			Devices = new ObservableCollection<Device>();
			BluetoothDevices = new ObservableCollection<BaseBluetoothDevice>();
		}

		/// <summary>
		/// Starts the device manager.
		/// </summary>
		/// <exception cref="System.NotSupportedException"></exception>
		public virtual void Start()
		{
			Stop();
			IsRunning = true;

			if (experimental)
			{
				throw new NotSupportedException();
			}

			// cancel active tasks
			if (bluetoothTaskCts != null)
			{
				bluetoothTaskCts.Cancel();
				bluetoothTaskCts.Dispose();
				bluetoothTaskCts = null;
			}

			if (manageDeviceConnectionsTaskCts != null)
			{
				manageDeviceConnectionsTaskCts.Cancel();
				manageDeviceConnectionsTaskCts.Dispose();
				manageDeviceConnectionsTaskCts = null;
			}

			// start new tasks
			bluetoothTaskCts = new CancellationTokenSource();
			manageDeviceConnectionsTaskCts = new CancellationTokenSource();
			Task.Run(() => BluetoothTask(bluetoothTaskCts.Token), bluetoothTaskCts.Token);
			Task.Run(() => ManageDeviceConnectionsTask(manageDeviceConnectionsTaskCts.Token), manageDeviceConnectionsTaskCts.Token);

			if (UsbSerialDevicesEnabled)
			{
		            driverThread = ThreadHelper.Start(() =>
				    {
				        DriverVersion = ComportUtility.GetDriverVersion();
				        IsDriverChecked = true;
				    }, null);
		        }

		}

		/// <summary>
		/// Stops the device manager.
		/// </summary>
		public virtual void Stop()
		{
			DisconnectFromDevice();
			Execute.OnUIThread(() => { this.BluetoothDevices.Clear(); });
			IsRunning = false;

			if (UsbSerialDevicesEnabled && driverThread != null)
			{
			    ThreadHelper.Abort(ref driverThread);
			}

			if (bluetoothTaskCts != null)
			{
				bluetoothTaskCts.Cancel();
				bluetoothTaskCts.Dispose();
				bluetoothTaskCts = null;
			}

			if (manageDeviceConnectionsTaskCts != null)
			{
				manageDeviceConnectionsTaskCts.Cancel();
				manageDeviceConnectionsTaskCts.Dispose();
				manageDeviceConnectionsTaskCts = null;
			}
		}

		/// <summary>
		/// Connects to device.
		/// </summary>
		/// <param name="device">The device.</param>
		public void ConnectToDevice(BaseDevice device)
		{
			lock (connectionLocker)
			{
				disconnect = false;
				if (ConnectedDevice != null)
				{
					ConnectedDevice.IsConnecting = false;
				}
				device.IsConnecting = true;
				ConnectedDevice = device;
				connectIfSeenDevice = null;
			}
		}

		/// <summary>
		/// Connects to device if seen.
		/// </summary>
		/// <param name="device">The device.</param>
		public void ConnectToDeviceIfSeen(BaseBluetoothDevice device)
		{
			lock (connectionLocker)
			{
				connectIfSeenDevice = device;
			}
		}

		/// <summary>
		/// Disconnects from device.
		/// </summary>
		public void DisconnectFromDevice()
		{
			lock (connectionLocker)
			{
				disconnect = true;
				if (Device != null && Device.Connection != null)
				{
					Device.Connection.Dispose();
				}
				if (ConnectedDevice != null)
				{
					ConnectedDevice.ConnectionStatus = "";
					ConnectedDevice.IsConnecting = false;
					ConnectedDevice.IsConnected = false;
					ConnectedDevice.Aborted = true;
					ConnectedDevice.Reset();
					ConnectedDevice = null;
				}
			}
		}

		/// <summary>
		/// Adds the bluetooth device.
		/// </summary>
		/// <param name="device">The device.</param>
		public void AddBluetoothDevice(BaseBluetoothDevice device)
		{
			if (service != null)
			{
				service.Sync(device);
			}
			BluetoothDevices.Add(device);
			NotifyChange(() => this.ShouldShowConnectivityMessage);

			lock (connectionLocker)
			{
				if (connectIfSeenDevice != null)
				{
					if (device is BluetoothClassicDevice && connectIfSeenDevice is BluetoothClassicDevice)
					{
						BluetoothClassicDevice newBluetoothDevice = (BluetoothClassicDevice)device;
						BluetoothClassicDevice connectedBluetoothDevice = (BluetoothClassicDevice)connectIfSeenDevice;
						if (newBluetoothDevice.Address == connectedBluetoothDevice.Address)
						{
							ConnectToDevice(device);
						}
					}
					else if (device is BluetoothLEDevice && connectIfSeenDevice is BluetoothLEDevice)
					{
						BluetoothLEDevice newBluetoothDevice = (BluetoothLEDevice)device;
						BluetoothLEDevice connectedBluetoothDevice = (BluetoothLEDevice)connectIfSeenDevice;
						if (newBluetoothDevice.Address == connectedBluetoothDevice.Address)
						{
							ConnectToDevice(device);
						}
					}
				}
			}
		}

		protected async Task BluetoothTask(CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested && IsRunning)
			{
				var classicAvailable = false;
				var leAvailable = false;
				lock (usbCheckedLocker)
				{
					var showBluetooth = usbChecked && !HasUsbStick && UseBluetooth;
					var available = false;
					if (showBluetooth)
					{
						classicAvailable = !this.BluetoothClassicDisabled && BluetoothClassicUtility.IsBluetoothAvailable();
						leAvailable = !this.BluetoothLEDisabled && BluetoothLEScan.IsBluetoothAvailable;

						if (classicAvailable || leAvailable)
						{
							available = true;
						}

						if (leAvailable)
						{
							BluetoothLEScan.Initialize();
						}
					}
					HasBluetooth = available;
				}

				// update device name
				if (HasBluetooth && IsConnected && ConnectedDevice != null)
				{
					UpdateConnectedBluetoothDeviceNameFromDevice();
				}

				// save energy
				if (leAvailable && IsConnected)
				{
					BluetoothLEScan.StopScan();
				}

				if (HasBluetooth)
				{
					if (ConnectedDevice == null || !ConnectedDevice.IsConnecting)
					{
						if (!IsConnected)
						{					
							var devices = Enumerable.Empty<BaseBluetoothDevice>().ToList();
							var classicDevices = Enumerable.Empty<BluetoothClassicDevice>().ToList();
							var leDevices = Enumerable.Empty<BluetoothLEDevice>().ToList();

							if (classicAvailable)
                            {
                                var bt = await BluetoothClassicUtility.GetDevicesAsync(
									30000,
									cancellationToken
								).ConfigureAwait(false);

                                classicDevices = bt
									.Select(device => new BluetoothClassicDevice(
										device.Item1, device.Item2, cancellationToken
									))
									.ToList();

                                foreach (var d in classicDevices)
                                {
                                    devices.Add(d);
                                }
								
							}

							if (leAvailable)
                            {
                                try
                                {
                                    BluetoothLEScan.StartScan();

                                    leDevices = BluetoothLEScan.Devices
											.Select(x => new BluetoothLEDevice(x.Item2, x.Item1, cancellationToken))
											.ToList();
                                    foreach (var d in leDevices)
                                    {
                                        devices.Add(d);
                                    }
                                }
								catch (Exception ex)
                                {
#if DEBUG
                                    Debug.WriteLine(ex.Message);
#endif
                                }
                            }

							Execute.OnUIThread(() =>
							{
								for (int i = BluetoothDevices.Count - 1; i >= 0; i--)
								{
									var device = BluetoothDevices[i];
									var classicDevice = classicDevices.SingleOrDefault(d => d.Address == device.Address);
									var leDevice = leDevices.SingleOrDefault(d => d.Address == device.Address);
									var newDevice = (BaseBluetoothDevice)classicDevice ?? leDevice;
									if (newDevice != null)
									{
										device.LastSeen = DateTime.Now;
										device.IsInRange = true;
										// updating name
										if (newDevice.HasName)
										{
											device.NorvovioId = newDevice.NorvovioId;
											device.Name = newDevice.Name;
											device.DeviceType = newDevice.DeviceType;
										}
										if (service != null)
										{
											service.Sync(device);
										}
									}
									else
									{
										// Hide after 15s
										var diff = (DateTime.Now - device.LastSeen).TotalSeconds;
										if (diff > 15)
										{
											device.IsInRange = false;
										}

										// Remove after 30s
										if (diff > 30)
										{
											if (!device.IsConnecting && device != ConnectedDevice)
											{
												BluetoothDevices.Remove(device);
												NotifyChange(() => ShouldShowConnectivityMessage);
											}
										}
									}
								}

								foreach (var device in devices)
								{
									if (!BluetoothDevices.Any(d => d.Address == device.Address))
									{
										// found new device
										device.LastSeen = DateTime.Now;
										device.IsInRange = true;
										AddBluetoothDevice(device);
									}
								}
							});
						}
					}
				}

				try
				{
					await Task.Delay(
						this.HasBluetooth ? 500 : 2000, 
						cancellationToken
					);
				}
				catch (OperationCanceledException)
				{
					break;
				}

			}

		}

		protected async void ManageDeviceConnectionsTask(CancellationToken cancellationToken)
		{
			List<IDevice> devices = new List<IDevice>();

			while (!cancellationToken.IsCancellationRequested && IsRunning)
			{
				devices.Clear();

				var comports = UsbSerialDevicesEnabled ? ComportUtility.GetDevices() : Enumerable.Empty<ComportDevice>();
				HasUsbStick = comports.Count() > 0;
				lock (usbCheckedLocker)
				{
					usbChecked = true;
				}

				lock (connectionLocker)
				{
					if (ConnectedDevice != null)
					{
						if (usbChecked && !HasUsbStick)
						{
							devices.Add(ConnectedDevice);
						}
						else if (ConnectedDevice is MouseDevice)
						{
							devices.Add(ConnectedDevice);
						}
					}
				}

				devices.AddRange(comports);

				if (devices.Count > 0)
				{
					Device.State = HasUsbStick ? DeviceState.NotConnected : DeviceState.NoUsbStick;
					foreach (var device in devices)
					{
						try
						{
							PortName = device.Name;
							device.IsConnecting = true;
							await ConnectDeviceAsync(device, Device, cancellationToken);
						}
						catch (BluetoothAbortedException)
						{
							IsPortInUse = false;	
						}
						catch (ObnoTec.Communication.BluetoothLEExceptions.BluetoothLEException)
						{
							IsPortInUse = false;					
						}
						catch (TimeoutException)
						{
							IsPortInUse = false;	
						}
						catch (IOException)
						{
							IsPortInUse = false;
						}
						catch (SocketException)
						{
							IsPortInUse = false;
						}
						catch (InvalidOperationException)
						{
							IsPortInUse = false;
						}
						catch (UnauthorizedAccessException)
						{
							IsPortInUse = true;
						}
						catch (Exception e)
						{
							IsPortInUse = false;
							if (HandleError != null)
							{
								HandleError(e);
							}
						}
					}
					IsConnected = false;
					Device.Reset(HasUsbStick ? DeviceState.NotConnected : DeviceState.NoUsbStick);
				}
				else
				{
					Device.Reset(DeviceState.NoUsbStick);
					PortName = null;
				}
				try
				{
					await Task.Delay(1000, cancellationToken);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}

		protected async Task ConnectDeviceAsync(IDevice d, Device device, CancellationToken token)
		{
			try
			{
				using (var connection = await d.ConnectAsync())
				{
					if (connection == null)
					{
						throw new InvalidOperationException("connection is null");
					}

					device.Connection = connection;
					IsPortInUse = false;
					if (await device.Connection.CanReadAsync())
					{
						IsBluetooth = device.Connection is BluetoothClassicReader
							|| device.Connection is BluetoothLEReader;
						IsConnected = true;
						Execute.OnUIThread(() => Devices.Add(device));
						lock (connectionLocker)
						{
							d.IsConnecting = false;
							d.IsConnected = true;
						}

						if (IsBluetooth)
						{
							d.LastConnected = DateTime.Now;
							if (service != null)
							{
								service.Sync(d as BaseBluetoothDevice);
							}
						}

						// switch protocol
						var mouseDevice = d as MouseDevice;
						if (mouseDevice != null)
						{
							device.SwitchProtocol(new SimulatorProtocol(mouseDevice));
						}
						else
						{
							device.SwitchProtocol(new ProtocolV4());
						}
						device.Protocol.Initialize(device, device.Connection);
						while (!token.IsCancellationRequested && IsRunning)
						{
							lock (connectionLocker)
							{
								if (disconnect)
								{
									disconnect = false;
									d.Reset();
									break;
								}
							}

							await device.Protocol.ReadPacketAsync(device, device.Connection);
							d.LastSeen = DateTime.Now;
						}
					}

				}
			}
			finally
			{
				lock (connectionLocker)
				{
					this.Device.Connection = null;
					d.IsConnected = false;
					Execute.OnUIThread(() => Devices.Remove(device));
				}
			}
		}

		private void UpdateConnectedBluetoothDeviceNameFromDevice()
		{
			var connectedDevice = ConnectedDevice as BluetoothClassicDevice;
			if (connectedDevice != null)
			{
				connectedDevice.DeviceType = Device.Type;
				connectedDevice.DeviceTypeId = Device.TypeId;
			}
		}
	}
}
