/*
 * A named device with a PIN, kind and type, connection flags and timestamps, which can open an
 * IConnection or return null.
 */
namespace ObnoTec;

public interface IDevice
{
    string Name { get; }
    string Pin { get; set; }
    DeviceKind Kind { get; }
    DeviceType DeviceType { get; }
    bool IsConnected { get; set; }
    bool IsConnecting { get; set; }
    bool IsPinRequired { get; }
    bool IsPinInvalid { get; }
    DateTime LastSeen { get; set; }
    DateTime LastConnected { get; set; }
    Task<IConnection?> ConnectAsync();
    void Reset();
}
