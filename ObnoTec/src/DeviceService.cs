/*
 * Merges a Bluetooth device's state with its saved record, matched by address, in both directions.
 * An unknown address is stored as a new record. For a known one, each side takes the other's name
 * if it has none, and the newer last-seen and last-connected times. The pin follows the more
 * recent connection. Any exception is caught and ignored, so Sync never throws to its caller.
 */
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Models;

namespace ObnoTec
{
    public class DeviceService : IDeviceService
    {
        /// <summary>
        /// The repository is fetched once, when the service is created.
        /// </summary>
        ISavedDeviceRepository repo = Repository.Get<ISavedDeviceRepository>();

        public void Sync(BaseBluetoothDevice device)
        {
            try
            {
                if (device != null)
                {
                    var other = repo.GetByAddress(device.Address);
                    if (other == null)
                    {
                        other = new SavedDevice();
                        other.Address = device.Address;
                        other.Name = device.GetName();
                        other.LastSeen = device.LastSeen;
                        other.LastConnected = device.LastConnected;
                        other.Pin = device.Pin;
                        repo.Add(other);
                    }
                    else
                    {
                        if (device.HasName)
                            other.Name = device.GetName();
                        else
                            device.SetName(other.Name);
                        // The newer time wins on both sides, and on a tie the device takes the
                        // saved value, which is the same.
                        if (other.LastSeen < device.LastSeen)
                            other.LastSeen = device.LastSeen;
                        else
                            device.LastSeen = other.LastSeen;
                        // If the device connected later than the saved time, its pin is stored;
                        // otherwise the saved pin is copied back to the device.
                        if (other.LastConnected < device.LastConnected)
                        {
                            other.LastConnected = device.LastConnected;
                            other.Pin = device.Pin;
                        }
                        else
                        {
                            device.LastConnected = other.LastConnected;
                            device.Pin = other.Pin;
                        }
                        // The record is written back even when nothing changed.
                        repo.Update(other);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
