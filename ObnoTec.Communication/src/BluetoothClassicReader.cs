/*
 * Wraps a connected Bluetooth client's stream as a BaseReader that speaks a short text command
 * protocol. Each command is ASCII-encoded, framed by ProtocolHelper.CreatePacket2 with code 100
 * and written under a write lock. Replies are read under a separate read lock, either as raw
 * chunks or as an exact byte count with an inactivity timeout. The handshake is
 * InitializeWithPinAsync, followed by polling IsPinAcceptedAsync when a PIN was requested. PING
 * and NAME are rate-limited by timestamps, and Dispose waits on both locks before dropping the
 * stream.
 */
using InTheHand.Net.Sockets;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    public class BluetoothClassicReader : BaseReader
    {
        /// <summary>
        /// Inactivity limit for ReadBytesExactAsync: if no byte arrives for longer than this, it
        /// throws TimeoutException.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Minimum gap between PING packets. lastPing starts at DateTime.MinValue, so the first
        /// call always sends.
        /// </summary>
        private static readonly TimeSpan pingInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan nameInterval = TimeSpan.FromSeconds(1);

        private readonly CancellationToken token;

        private BluetoothClient client;
        private NetworkStream stream;

        /// <summary>
        /// Lets one packet at a time be written and flushed, so concurrent callers never interleave
        /// bytes.
        /// </summary>
        private SemaphoreSlim writeSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Shared by ReadBytesAsync, ReadBytesExactAsync and Dispose, so a read never overlaps
        /// another read or the teardown.
        /// </summary>
        private SemaphoreSlim readSemaphore = new SemaphoreSlim(1);

        private DateTime lastPing;
        private DateTime lastName;

        private static void DefaultLog(string message) { }

        /// <summary>
        /// Static logging hook shared by all instances. The default does nothing.
        /// </summary>
        public static Action<string> Log = DefaultLog;

        public BluetoothClassicReader(BluetoothClient client, CancellationToken token = default)
        {
            this.client = client; 
            this.token = token;
            stream = client.GetStream();
        }

        public override async Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            await writeSemaphore.WaitAsync(token);
            try
            {
                await stream.WriteAsync(buffer, offset, count, token);
                // Flushing after every write sends the packet at once instead of leaving it
                // buffered.
                await stream.FlushAsync(token);
            }
            finally
            {
                writeSemaphore.Release();
            }
        }

        public override async Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            await readSemaphore.WaitAsync(token);
            try
            {
                // The stream is set to null by Dispose. This gives a clear error instead of a
                // NullReferenceException.
                if (stream == null)
                    throw new InvalidOperationException("Reading from disposed BluetoothReader");
                return await stream.ReadAsync(buffer, offset, count, token);
            }
            finally
            {
                readSemaphore.Release();
            }
        }

        public override async Task PingAsync()
        {
            var now = DateTime.Now;
            if (now - lastPing > pingInterval)
            {
                await WriteStringAsync("PING");
                // The timestamp is set only after the write succeeds, so a failed PING is retried
                // on the next call.
                lastPing = now;
            }
        }

        public override async Task NameAsync()
        {
            var now = DateTime.Now;
            if (now - lastName > nameInterval)
            {
                await WriteStringAsync("NAME");
                lastName = now;
            }
        }

        public override async Task SyncAsync()
        {
            await WriteStringAsync("SYNC");
        }

        public async Task<bool> InitializeWithPinAsync(string pin)
        {
            // Pads or truncates the PIN to four characters: "12" becomes "1212", "98765" becomes
            // "9876", and null or "" becomes "1234".
            pin = (pin + "1234").Substring(0, 4);

            await WriteStringAsync("HELO");
            // Waits for exactly six reply bytes. Only "PINREQ" leads to sending the PIN and
            // returning false, which means acceptance must then be checked with
            // IsPinAcceptedAsync. Any other six-character reply returns true.
            string res = await ReadStringAsync(6);
            if (res == "PINREQ")
            {
                await WriteStringAsync(pin);
                return false;
            }
            else
                return true;
        }

        public async Task<bool> IsPinAcceptedAsync()
        {
            // Non-blocking poll. It returns false both when nothing has arrived yet and when the
            // reply is not a full "PINACC". A single read that yields fewer than six bytes also
            // returns false.
            if (stream.DataAvailable)
            {
                byte[] bytes = new byte[6];
                int r = await stream.ReadAsync(bytes, 0, 6, token);
                string s = Encoding.ASCII.GetString(bytes, 0, r);
                Log($">>> received: {s}");
                return r == 6 && s == "PINACC";
            }
            return false;
        }

        public async Task WriteStringAsync(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            int count = data.Length;
            // The count is passed by reference, but its updated value is not used here.
            byte[] packet = ProtocolHelper.CreatePacket2(100, data, ref count);
            await WriteBytesAsync(packet, 0, packet.Length);
            Log($">>> sent: {text}");
        }

        public async Task<string> ReadStringAsync(int length)
        {
            byte[] bytes = new byte[length];
            await ReadBytesExactAsync(bytes, 0, length); 
            string s = Encoding.ASCII.GetString(bytes);
            Log($">>> received: {s}");
            return s; 
        }

        private async Task ReadBytesExactAsync(byte[] buffer, int offset, int count)
        {
            // Marks the time of the last progress, so the timeout counts from the most recent
            // nonzero read, not from the start. A slow trickle of one byte every 0.5 s never times
            // out.
            var last = DateTime.Now;
            int read = 0;
            await readSemaphore.WaitAsync(token);
            try
            {
                while (count > read)
                {
                    if (stream == null)
                        throw new InvalidOperationException("Reading from disposed BluetoothReader");
                    int n = await stream.ReadAsync(buffer, read + offset, count - read, token);
                    if (n > 0)
                        last = DateTime.Now;
                    else if (DateTime.Now - last > timeout)
                        throw new TimeoutException();
                    else
                        await Task.Delay(10);
                    read += n;
                }
            }
            finally
            {
                readSemaphore.Release();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // A second Dispose returns here, because the first one set the stream to null.
            if (stream == null)
                return;
            try
            {
                stream?.Dispose();
                client?.Dispose();
            }
            catch { }
            finally
            {
                // Waits for any read or write in progress to release its semaphore before nulling
                // the stream and client. Only then are the semaphores themselves disposed.
                readSemaphore.Wait();
                writeSemaphore.Wait();
                stream = null;
                client = null;
                readSemaphore.Release();
                writeSemaphore.Release();
                readSemaphore.Dispose();
                writeSemaphore.Dispose();
            }
        }
    }
}
