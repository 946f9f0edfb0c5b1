// Stand-in: the one Bluetooth LE device the stand-in adapter sees. It advertises the ObnoTec service
// (the UUIDs of 002's BluetoothLEConstants) under the name Name_vX.Y.Z-HHHH and, while notifications
// are on, sends a device id frame and then status/EMG frames (legacy 12-byte frames) every 50 ms.
// A "NAME" write makes it send the id frame again. Not a real device.
using System;
using System.Text;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;

namespace Windows.Devices.Bluetooth
{
    internal sealed class SimulatedDevice
    {
        public static readonly Guid ServiceUuid = new Guid("a7f30001-5c1d-4e8b-9b7e-3f0d6c2e1a01");
        public static readonly Guid SendToCentralUuid = new Guid("a7f30002-5c1d-4e8b-9b7e-3f0d6c2e1a01");
        public static readonly Guid ReceiveFromCentralUuid = new Guid("a7f30003-5c1d-4e8b-9b7e-3f0d6c2e1a01");
        public static readonly Guid NameUuid = new Guid("a7f30004-5c1d-4e8b-9b7e-3f0d6c2e1a01");
        public const ulong Address = 0x0000C0FFEE00A1B2;
        public const string Name = "MyoPlus4Pro_v1.8.0-A1B2";
        public const string TypeId = "myo420p";
        public const BluetoothLEAdvertisementFlags Flags = BluetoothLEAdvertisementFlags.GeneralDiscoverableMode | BluetoothLEAdvertisementFlags.ClassicNotSupported;

        private readonly object locker = new object();
        private Action<byte[]> notify;
        private Timer timer;
        private int tick;

        public void Start(Action<byte[]> notify)
        {
            lock (locker)
            {
                this.notify = notify;
                tick = 0;
                notify(IdFrame());
                timer ??= new Timer(_ => Tick(), null, 50, 50);
            }
        }

        public void Stop()
        {
            lock (locker)
            {
                timer?.Dispose();
                timer = null;
                notify = null;
            }
        }

        public void Received(byte[] data)
        {
            lock (locker)
            {
                if (Encoding.ASCII.GetString(data) == "NAME")
                    notify?.Invoke(IdFrame());
            }
        }

        private void Tick()
        {
            lock (locker)
            {
                if (notify == null) return;
                byte cmd = (byte)(tick % 7 + 1);
                int emg1 = (int)(200 + 150 * Math.Sin(tick * 0.2)); // tenths of a microvolt
                int emg2 = (int)(100 + 50 * Math.Cos(tick * 0.2));
                ++tick;
                // [2] status: started, running, EMG, work
                var b = new byte[] { 0x09, (byte)emg1, (byte)((emg1 >> 8) + 1), (byte)emg2, (byte)((emg2 >> 8) + 1), 0, 0, 0, 0 };
                if (cmd == 1) { b[5] = 200; b[6] = 0; b[7] = 5; b[8] = 5; } // threshold 20.0 µV, work 5 s, rest 5 s
                if (cmd == 6) { b[5] = 204; b[6] = 1; } // battery 80 %
                notify(Frame(cmd, b));
            }
        }

        private static byte[] IdFrame()
        {
            var b = new byte[9];
            b[0] = (byte)TypeId.Length;
            Encoding.ASCII.GetBytes(TypeId, 0, TypeId.Length, b, 1);
            return Frame(0x62, b);
        }

        private static byte[] Frame(byte cmd, byte[] data)
        {
            var frame = new byte[12];
            frame[1] = cmd;
            Array.Copy(data, 0, frame, 2, data.Length);
            for (int i = 1; i < 11; i++) frame[11] += frame[i];
            return frame;
        }
    }
}
