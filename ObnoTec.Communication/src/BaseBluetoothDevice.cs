namespace ObnoTec.Communication
{
	using System.Collections.Generic;

	/// <summary>A Bluetooth device found by a scan, named "Name_vX.Y.Z-ID" when it advertises its id.</summary>
	public abstract class BaseBluetoothDevice : BaseDevice
	{
		/// <summary>Other names devices advertise, by the DeviceType name they stand for.</summary>
		public static Dictionary<string, string> SecondNames = new Dictionary<string, string>
		{
			{ "MyoPro", "MyoPlus1Pro" },
			{ "Myo2Pro", "MyoPlus2Pro" },
			{ "Myo4Pro", "MyoPlus4Pro" },
		};

		private string _norvovioId;
		private string _version;
		private bool _isInRange;

		protected BaseBluetoothDevice()
			: base(DeviceKind.Bluetooth)
		{
		}

		public virtual ulong Address { get; }

		public string NorvovioId { get => _norvovioId; set { if (SetField(ref _norvovioId, value, nameof(NorvovioId))) NotifyChange(nameof(HasName)); } }
		public string Version { get => _version; set => SetField(ref _version, value, nameof(Version)); }
		public bool IsInRange { get => _isInRange; set => SetField(ref _isInRange, value, nameof(IsInRange)); }

		/// <summary>True when the advertised name carried the device id.</summary>
		public bool HasName => !string.IsNullOrEmpty(NorvovioId);

		public virtual string GetName()
		{
			return Name;
		}

		public virtual void SetName(string name)
		{
			Name = name;
		}
	}
}
