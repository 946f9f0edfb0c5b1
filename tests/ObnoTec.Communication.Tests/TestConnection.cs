using System.Collections.Concurrent;
using ObnoTec.Communication;

namespace ObnoTec.Communication.Tests;

/// <summary>A device whose connection hands out the bytes a test queues; silence longer than the timeout throws as a serial port does.</summary>
class TestDevice : BaseDevice
{
    public readonly ConcurrentQueue<byte[]> Frames = new();
    public int Connects;
    public int SilenceMs = 2000;

    public TestDevice() : base(DeviceKind.Other) { Name = "test"; }

    public override Task<IConnection> ConnectAsync()
    {
        Interlocked.Increment(ref Connects);
        return Task.FromResult<IConnection>(new Connection(this));
    }

    class Connection(TestDevice device) : BaseReader
    {
        public override async Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            var start = DateTime.Now;
            while (!device.Frames.TryPeek(out _))
            {
                if ((DateTime.Now - start).TotalMilliseconds > device.SilenceMs) throw new TimeoutException();
                await Task.Delay(5);
            }
            int n = 0;
            while (device.Frames.TryPeek(out var frame) && n + frame.Length <= count)
            {
                device.Frames.TryDequeue(out _);
                Array.Copy(frame, 0, buffer, offset + n, frame.Length);
                n += frame.Length;
            }
            return n;
        }
    }
}

static class Frames
{
    /// <summary>A legacy 12-byte frame: 00 cmd b2..b10 sum.</summary>
    public static byte[] Legacy(byte cmd, params byte[] b)
    {
        var f = new byte[12];
        f[1] = cmd;
        b.CopyTo(f, 2);
        f[11] = ProtocolHelper.GetParity(f, 0);
        return f;
    }

    /// <summary>An F8 frame with a CRC, as the device's firmware sends it.</summary>
    public static byte[] Crc(byte id, params byte[] payload)
    {
        int size = payload.Length;
        return ProtocolHelper.CreatePacket2(id, payload, ref size);
    }

    public static bool WaitFor(Func<bool> condition, int ms = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Thread.Sleep(10);
        }
        return true;
    }
}
