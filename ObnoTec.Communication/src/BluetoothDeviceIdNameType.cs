/*
 * Groups a Bluetooth device's identifier, name, version and device type.
 */
using ObnoTec.Communication;

namespace ObnoTec.Communication
{
	public struct BluetoothDeviceIdNameType
	{
		public string NorvovioId;
		public string Name;

		public string Version;
		public DeviceType DeviceType;
	}
}
