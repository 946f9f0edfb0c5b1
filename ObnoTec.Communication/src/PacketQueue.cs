/*
 * Buffers bytes in a bounded channel for a single consumer that reads them one at a time. Whole
 * arrays are written under a semaphore, so bytes from concurrent EnqueueAsync calls don't
 * interleave.
 */
namespace ObnoTec.Communication;

using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

public class PacketQueue {
    private Channel<byte> _channel;
    private CancellationToken _cancellationToken;
    private SemaphoreSlim _semaphore = new SemaphoreSlim(1);

    public PacketQueue(int capacity, CancellationToken cancellationToken) {
        _cancellationToken = cancellationToken; // passed to the instance
        // When the channel is full, the oldest byte is dropped and the write does not wait. For
        // example, capacity 4 holding 1,2,3,4 then enqueuing 5 leaves 2,3,4,5.
        _channel = Channel.CreateBounded<byte>(new BoundedChannelOptions(capacity) {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true
        });
    }

    public async ValueTask EnqueueAsync(byte[] data) {
        await _semaphore.WaitAsync();
        try {
            foreach (var b in data) {
                await _channel.Writer.WriteAsync(b, _cancellationToken);
            }
        } finally {
            _semaphore.Release();
        }
    }

    public ValueTask<byte> DequeueAsync() {
        // Throws OperationCanceledException once the token is cancelled.
        return _channel.Reader.ReadAsync(_cancellationToken);
    }

    public ValueTask<bool> WaitToReadAsync() {
        return _channel.Reader.WaitToReadAsync(_cancellationToken);
    }

    /// <summary>
    /// Counts buffered bytes, not packets.
    /// </summary>
    public int Count {
        get {
            return _channel.Reader.Count;
        }
    }
}
