/*
 * Contract with one Sync method taking a BaseBluetoothDevice.
 */
namespace ObnoTec.Communication
{
    public interface IDeviceService
	{
        void Sync(BaseBluetoothDevice device);
    }
}
