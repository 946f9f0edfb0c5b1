/*
 * Disposable byte-stream link to a device, with async reads, writes and link-control commands.
 */
namespace ObnoTec;

public interface IConnection : IDisposable
{
    Task<bool> CanReadAsync();
    Task WriteBytesAsync(byte[] buffer, int offset, int count);
    Task<int> ReadBytesAsync(byte[] buffer, int offset, int count);
    Task<bool> SwitchBaudRateAsync();
    Task PingAsync();
    Task NameAsync();
    Task SyncAsync();
}
