using ObnoTec.Communication;
using ObnoTec.Communication.Misc;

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
