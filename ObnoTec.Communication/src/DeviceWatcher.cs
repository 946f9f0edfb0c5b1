/*
 * Tracks whichever Device the DeviceManager currently holds. It forwards that device's property
 * changes through DevicePropertyChanged and raises DeviceChanged when the manager swaps in a
 * different device. The constructor hooks the manager and any current device, the manager handler
 * moves the device subscription from old to new, and Dispose removes both handlers.
 */
namespace ObnoTec.Communication;

using System;
using System.ComponentModel;
using System.Linq.Expressions;

public class DeviceWatcher : IDisposable {
    private DeviceManager manager;
    private Device device;

    public event Action<Device> DeviceChanged;
    public event Action<PropertyChangedEventArgs> DevicePropertyChanged;

    public DeviceWatcher(DeviceManager manager) {
        this.manager = manager;
        manager.PropertyChanged += manager_PropertyChanged;
        this.device = manager.Device;
        if (this.device != null) {
            this.device.PropertyChanged += device_PropertyChanged;
        }
    }

    private void manager_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
        // Only a change to the manager's Device property matters here.
        if (e.Is<DeviceManager>(m => m.Device)) {
            // This is a reference comparison, so a notification that keeps the same device raises
            // nothing and leaves the one subscription in place.
            if (this.device != manager.Device) {
                if (this.device != null) {
                    // Unhooking first stops the replaced device from still forwarding its changes.
                    this.device.PropertyChanged -= device_PropertyChanged;
                }
                this.device = manager.Device;
                if (this.device != null) {
                    this.device.PropertyChanged += device_PropertyChanged;
                }
                // Passes null when the manager no longer holds a device.
                DeviceChanged?.Invoke(this.device);
            }
        }
    }

    private void device_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
        DevicePropertyChanged?.Invoke(e);
    }

    public void Dispose() {
        if (this.device != null) {
            this.device.PropertyChanged -= device_PropertyChanged;
        }
        this.manager.PropertyChanged -= manager_PropertyChanged;
        this.device = null;
        manager = null;
    }
}
