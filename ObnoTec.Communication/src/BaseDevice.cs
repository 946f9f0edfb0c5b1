/*
 * Holds the connection-side state shared by every connectable device: identity, PIN, kind, type,
 * connection flags, timestamps and a status text, each property stored through SetField under its
 * own name. Subclasses supply ConnectAsync. The Bluetooth classic subclass, for one, clears
 * Aborted when it starts, sets IsPinRequired and IsPinInvalid while it waits for a PIN, and writes
 * ConnectionStatus as it goes. Reset clears the PIN flags before a new attempt.
 */
namespace ObnoTec.Communication
{
	using System;
	using System.Threading.Tasks;

	/// <summary>A device DeviceManager can connect to: a serial port, a Bluetooth device or the simulator.</summary>
	public abstract class BaseDevice : NotifyPropertyChanged, IDevice
	{
		private string _name;
		private string _pin;
		private DeviceKind _kind;
		private DeviceType _deviceType;
		private bool _isConnected;
		private bool _isConnecting;
		private bool _isPinRequired;
		private bool _isPinInvalid;
		private DateTime _lastSeen;
		private DateTime _lastConnected;
		private string _connectionStatus;
		private bool _aborted;

		/// <summary>
		/// Kind is fixed here by the subclass, though its public setter can still change it later.
		/// </summary>
		protected BaseDevice(DeviceKind kind)
		{
			_kind = kind;
		}

		public string Name { get => _name; set => SetField(ref _name, value, nameof(Name)); }
		public string Pin { get => _pin; set => SetField(ref _pin, value, nameof(Pin)); }
		public DeviceKind Kind { get => _kind; set => SetField(ref _kind, value, nameof(Kind)); }
		public DeviceType DeviceType { get => _deviceType; set => SetField(ref _deviceType, value, nameof(DeviceType)); }
		public bool IsConnected { get => _isConnected; set => SetField(ref _isConnected, value, nameof(IsConnected)); }
		public bool IsConnecting { get => _isConnecting; set => SetField(ref _isConnecting, value, nameof(IsConnecting)); }
		public bool IsPinRequired { get => _isPinRequired; set => SetField(ref _isPinRequired, value, nameof(IsPinRequired)); }
		public bool IsPinInvalid { get => _isPinInvalid; set => SetField(ref _isPinInvalid, value, nameof(IsPinInvalid)); }
		public DateTime LastSeen { get => _lastSeen; set => SetField(ref _lastSeen, value, nameof(LastSeen)); }
		public DateTime LastConnected { get => _lastConnected; set => SetField(ref _lastConnected, value, nameof(LastConnected)); }
		public string ConnectionStatus { get => _connectionStatus; set => SetField(ref _connectionStatus, value, nameof(ConnectionStatus)); }

		/// <summary>Set when the user disconnects, so a running connection attempt gives up.</summary>
		public bool Aborted { get => _aborted; set => SetField(ref _aborted, value, nameof(Aborted)); }

		/// <summary>
		/// Implementations return the open connection or throw; the Bluetooth classic one disposes
		/// what it opened before it rethrows.
		/// </summary>
		public abstract Task<IConnection> ConnectAsync();

		/// <summary>Clears the state of the last connection attempt.</summary>
		public virtual void Reset()
		{
			// Only the two PIN flags are cleared; the connection flags, the status text and
			// Aborted keep their values.
			IsPinRequired = false;
			IsPinInvalid = false;
		}
	}
}
