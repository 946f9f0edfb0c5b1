/*
 * Wraps a serial port as a BaseReader. Each read and write runs synchronously on the port, and the
 * result is returned as an already completed task.
 */
namespace ObnoTec.Communication;

using System.Threading;
using System.Threading.Tasks;

public class ComportReader : BaseReader {
    private readonly System.IO.Ports.SerialPort port;
    private readonly CancellationToken token;

    public ComportReader(System.IO.Ports.SerialPort port, CancellationToken token = default) {
        this.port = port;
        this.token = token;
    }

    /// <summary>
    /// Each call takes at least 100 ms. It returns true only if the port's receive buffer holds one
    /// or more bytes.
    /// </summary>
    public override async Task<bool> CanReadAsync() {
        await Task.Delay(100);
        return this.port.BytesToRead > 0;
    }

    public override Task WriteBytesAsync(byte[] buffer, int offset, int count) {
        this.port.Write(buffer, offset, count);
        return Task.CompletedTask;
    }

    public override Task<int> ReadBytesAsync(byte[] buffer, int offset, int count) {
        return Task.FromResult(this.port.Read(buffer, offset, count));
    }

    public override Task<bool> SwitchBaudRateAsync() {
        // 9600 becomes 115200, and any other rate, 115200 included, becomes 9600. The method
        // always reports success.
        this.port.BaudRate = this.port.BaudRate == 9600 ? 115200 : 9600;
        return Task.FromResult(true);
    }

    protected override void Dispose(bool disposing) {
        try {
            this.port.Close();
            this.port.Dispose();
        } catch { }
    }
}
