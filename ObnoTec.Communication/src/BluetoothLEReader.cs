/*
 * Wraps one connected GATT service as a byte stream for BaseReader. Notifications on the receive
 * characteristic are copied into a PacketQueue by HandleRecieveFromDevice, and the read methods
 * pull bytes out of it with a 500 ms limit on each wait. Writes go out on the write characteristic
 * without response, also limited to 500 ms. InitializeBLENotificationsAsync must succeed before
 * any notification data arrives. The write semaphores are always taken in the order Lv3, then Lv2,
 * then Lv1, so NAME and SYNC commands, string writes and raw byte writes never interleave on the
 * characteristic.
 */
using ObnoTec.Communication.BluetoothLEExceptions;
using ObnoTec.Common;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace ObnoTec.Communication
{
    public sealed class BluetoothLEReader : BaseReader
    {
        /// <summary>
        /// Minimum gap between two NAME commands; NameAsync drops any call that comes sooner.
        /// </summary>
        private static readonly TimeSpan NameInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Sink for the sent and received text lines; it defaults to a no-op, so assign it to
        /// capture traffic.
        /// </summary>
        public static Action<string> Log = DefaultLog;
        private const int WriteTimeoutMs = 500;
        private const int ReadTimeoutMs = 500;

        /// <summary>
        /// Holds notification bytes between the GATT callback and the readers; it is filled only by
        /// HandleRecieveFromDevice and drained only through the two timeout wrappers below.
        /// </summary>
        private readonly PacketQueue _packetQueue;

        private readonly GattCharacteristic _chaRcv;
        private readonly GattCharacteristic _chaWrt;
        private readonly GattCharacteristic _chaNam;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Serializes notification handlers so packets are enqueued in the order they are handled,
        /// even when callbacks overlap.
        /// </summary>
        private readonly SemaphoreSlim _gattRcvSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Guards the public read methods. ReadStringAsync takes it and then reads through
        /// ReadBytesExactAsync, which takes no lock, because SemaphoreSlim is not reentrant and
        /// calling ReadBytesAsync there would wait forever.
        /// </summary>
        private readonly SemaphoreSlim _readSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Lv1 wraps each characteristic write, Lv2 each string command and Lv3 each NAME or SYNC;
        /// outer methods take the higher level first, so the acquisition order is always the same.
        /// </summary>
        private readonly SemaphoreSlim _writeSemaphoreLv1 = new SemaphoreSlim(1);
        private readonly SemaphoreSlim _writeSemaphoreLv2 = new SemaphoreSlim(1);
        private readonly SemaphoreSlim _writeSemaphoreLv3 = new SemaphoreSlim(1);

        private readonly TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> _chaRcv_OnValueChanged;
        private readonly Windows.Devices.Bluetooth.BluetoothLEDevice _bluetoothDevice;
        private readonly GattDeviceService _gattService;
        private DateTime _lastName;

        public BluetoothLEReader(
            Windows.Devices.Bluetooth.BluetoothLEDevice device,
            GattDeviceService service,
            GattCharacteristic chaRcv,
            GattCharacteristic chaWrt,
            GattCharacteristic chaNam,
            CancellationToken cancellationToken)
        {
            _chaRcv = chaRcv;
            _chaWrt = chaWrt;
            _chaNam = chaNam;
            _cancellationToken = cancellationToken;
            // Created before the handler is attached, so an early notification never meets a null
            // queue; 102400 and the token are passed on as given.
            _packetQueue = new PacketQueue(102400, cancellationToken);
            _bluetoothDevice = device;
            _gattService = service;
            _chaRcv_OnValueChanged = (s, a) => HandleRecieveFromDevice(s, a);
            // This only attaches the handler; the device sends nothing until
            // InitializeBLENotificationsAsync writes the Notify descriptor.
            _chaRcv.ValueChanged += _chaRcv_OnValueChanged;
        }

        /// <summary>
        /// Writes Notify into the receive characteristic's client configuration descriptor. A
        /// thrown exception (kept as the inner exception) and a non-Success status both surface as
        /// BluetoothLENotificationException, so callers catch one type.
        /// </summary>
        public async Task InitializeBLENotificationsAsync()
        {
            GattCommunicationStatus status;
            try
            {
                status = await _chaRcv
                    .WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            }
            catch (Exception ex)
            {
                throw new BluetoothLENotificationException($"Failed to enable notifications: {ex.Message}", ex);
            }

            if (status != GattCommunicationStatus.Success)
            {
                throw new BluetoothLENotificationException($"Failed to enable notifications: {status}", null);
            }
        }

        /// <summary>
        /// No keep-alive is sent over this transport; the ping completes at once.
        /// </summary>
        public override Task PingAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends NAME at most once per NameInterval. _lastName starts at DateTime.MinValue, so the
        /// first call always sends; with calls at 0.0 s and 0.4 s, the second is skipped. The stamp
        /// is set only after the write returns, so a failed write leaves the next call free to
        /// retry.
        /// </summary>
        public override async Task NameAsync()
        {
            await _writeSemaphoreLv3.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                DateTime now = DateTime.Now;
                if (now - _lastName > NameInterval)
                {
                    await WriteStringAsync("NAME").ConfigureAwait(false);
                    _lastName = now;
                }
            }
            finally
            {
                _writeSemaphoreLv3.Release();
            }
        }
        /// <summary>
        /// Unlike NAME, SYNC is not throttled, but it shares the Lv3 lock so it cannot interleave
        /// with a NAME write.
        /// </summary>
        public override async Task SyncAsync()
        {
            await _writeSemaphoreLv3.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                await WriteStringAsync("SYNC").ConfigureAwait(false);
            }
            finally
            {
                _writeSemaphoreLv3.Release();
            }
        }

        /// <summary>
        /// ASCII encoding turns characters outside that range into '?' bytes; the log line is
        /// written only after the bytes were sent.
        /// </summary>
        public async Task WriteStringAsync(string text)
        {
            await _writeSemaphoreLv2.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(text);
                await WriteBytesAsync(data, 0, data.Length).ConfigureAwait(false);
                Log(">>> sent: " + text);
            }
            finally
            {
                _writeSemaphoreLv2.Release();
            }
        }

        /// <summary>
        /// Returns only once exactly length bytes are taken from the queue. Each byte may wait up
        /// to ReadTimeoutMs, so a 10-byte string can take about 5 s before the timeout wrapper
        /// gives up on a stalled device.
        /// </summary>
        public async Task<string> ReadStringAsync(int length)
        {
            await _readSemaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                byte[] bytes = new byte[length];
                await ReadBytesExactAsync(bytes, 0, length).ConfigureAwait(false);
                string result = Encoding.ASCII.GetString(bytes);
                Log(">>> received: " + result);
                return result;
            }
            finally
            {
                _readSemaphore.Release();
            }
        }

        public override async Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            await _writeSemaphoreLv1.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                await WriteValueToChaAsync(buffer, offset, count).ConfigureAwait(false);
            }
            finally
            {
                _writeSemaphoreLv1.Release();
            }
        }

        /// <summary>
        /// Waits once for data, then copies only what is already queued and never waits for more.
        /// </summary>
        public override async Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            await _readSemaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                bool isDataAvailable = await WaitToReadPacketQueueAsync().ConfigureAwait(false);
                if (!isDataAvailable)
                {
                    // A false result from the wait is reported with the same exception type as a
                    // stalled device.
                    throw new TimeoutException();
                }

                // Example: with 5 bytes queued and count 20, 5 bytes are returned; with 30 queued
                // and count 20, 20 are returned and 10 stay for the next call.
                int toReadCount = Math.Min((int)_packetQueue.Count, count);
                int read = 0;
                while (toReadCount > 0)
                {
                    buffer[offset + read] = await GetByteFromPacketQueueAsync().ConfigureAwait(false);
                    toReadCount--;
                    read++;
                }

                return read;
            }
            finally
            {
                _readSemaphore.Release();
            }
        }

        /// <summary>
        /// Takes no lock of its own; the caller must hold _readSemaphore.
        /// </summary>
        private async Task ReadBytesExactAsync(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                buffer[i] = await GetByteFromPacketQueueAsync().ConfigureAwait(false);
            }
        }

        private async Task WriteValueToChaAsync(byte[] buffer, int offset, int count)
        {
            // AsBuffer(offset, count) sends only that slice of the array; with
            // WriteWithoutResponse the device sends no acknowledgement, so Success does not
            // confirm receipt.
            GattCommunicationStatus status = await _chaWrt.WriteValueAsync(buffer.AsBuffer(offset, count), GattWriteOption.WriteWithoutResponse)
                .AsTask()
                .WithTimeout(WriteTimeoutMs, _cancellationToken);
            if (status != GattCommunicationStatus.Success)
            {
                throw new System.IO.IOException($"Failed to write value: {status}");
            }
        }

        /// <summary>
        /// Each dequeue is bounded separately by ReadTimeoutMs and the shared token, so the limit
        /// applies per byte, not per call.
        /// </summary>
        private Task<byte> GetByteFromPacketQueueAsync()
        {
            return _packetQueue
                .DequeueAsync()
                .AsTask()
                .WithTimeout(ReadTimeoutMs, _cancellationToken);
        }

        private Task<bool> WaitToReadPacketQueueAsync()
        {
            return _packetQueue
                .WaitToReadAsync()
                .AsTask()
                .WithTimeout(ReadTimeoutMs, _cancellationToken);
        }

        /// <summary>
        /// Copies the notification payload into a new array and enqueues it whole. The semaphore is
        /// held across the await on EnqueueAsync, so if it waits, later notifications wait behind
        /// it instead of overtaking it.
        /// </summary>
        private async Task HandleRecieveFromDevice(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            await _gattRcvSemaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] input = new byte[args.CharacteristicValue.Length];
                reader.ReadBytes(input);
                await _packetQueue.EnqueueAsync(input).ConfigureAwait(false);
            }
            finally
            {
                _gattRcvSemaphore.Release();
            }
        }

        /// <summary>
        /// Default for Log; it discards every message.
        /// </summary>
        private static void DefaultLog(string message)
        {
        }
    }
}
