namespace ObnoTec.Communication
{
	using System;
	using System.Management;

	/// <summary>A Bluetooth adapter as Windows lists it (a Win32_PnPEntity).</summary>
	public class UsbBluetoothDevice
	{
		private static readonly Guid bluetoothClassGuid = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");

		/// <summary>USB vendor and product of the adapter that ships with the devices.</summary>
		private const string OurStickHardwareId = "VID_0A12&PID_0001";

		public UsbBluetoothDevice(ManagementBaseObject entity)
		{
			DeviceID = entity["DeviceID"] as string;
			Guid.TryParse(entity["ClassGuid"] as string, out var classGuid);
			ClassGuid = classGuid;
			ConfigManagerErrorCode = Convert.ToInt32(entity["ConfigManagerErrorCode"] ?? 0);
			IsBluetooth = ClassGuid == bluetoothClassGuid && DeviceID != null && DeviceID.StartsWith("USB", StringComparison.OrdinalIgnoreCase);
			IsOurStick = IsBluetooth && DeviceID.IndexOf(OurStickHardwareId, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public string DeviceID { get; }
		public Guid ClassGuid { get; }

		/// <summary>0 working, 10 cannot start, 22 disabled.</summary>
		public int ConfigManagerErrorCode { get; }
		public bool IsBluetooth { get; }
		public bool IsOurStick { get; }
	}
}
