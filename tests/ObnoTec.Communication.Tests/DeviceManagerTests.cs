/*
 * Runs DeviceManager end to end through the TestDevice and Frames helpers. Each test queues raw
 * frames or uses a simulator or Bluetooth scan, starts the manager and connects. It then polls
 * with Frames.WaitFor until decoded state appears, and only then asserts. Every test that starts a
 * manager stops it in a finally block, so its reading work does not outlive the test. The last
 * test needs no manager and checks only static program and mode lookups.
 */
using System.ComponentModel;
using System.Text;
using ObnoTec.Communication;
using ObnoTec.Communication.Programs;
using Xunit;

namespace ObnoTec.Communication.Tests;

public class DeviceManagerTests
{
    /// <summary>
    /// Frames are queued before Start and ConnectToDevice, so the connection finds them all
    /// waiting. TestDevice's reader then hands out as many whole frames per read as fit the
    /// requested count. The caller owns the returned manager and must call Stop.
    /// </summary>
    static (DeviceManager, TestDevice) Connect(params byte[][] frames)
    {
        var device = new TestDevice();
        foreach (var f in frames) device.Frames.Enqueue(f);
        var manager = new DeviceManager(null);
        manager.Start();
        manager.ConnectToDevice(device);
        return (manager, device);
    }

    [Fact]
    public void DecodesTheStreamOfAConnectedDevice()
    {
        // The leading byte 7 is the length of the seven-character id myo420p, which the test
        // expects back as TypeId.
        var id = Encoding.ASCII.GetBytes("\u0007myo420p");
        // status 0x09 (started, running, EMG, work); ch1 12.5 µV, ch2 2.50 µV (low range);
        // threshold 20.0 µV, work 5 s, rest 0.5 s
        var status1 = Frames.Legacy(1, 0x09, 125, 1, 250, 0x80 + 1, 200, 0, 5, 110);
        // This frame shares its first four payload bytes with status1 (0x09, 125, 1, 250), so
        // emg[0] holds the same channel values whichever of these frames is decoded first.
        var battery = Frames.Legacy(6, 0x09, 125, 1, 250, 0x81, 204, 1, 0, 0);
        var corrupt = (byte[])status1.Clone();
        // Byte 11 is the parity byte written by Frames.Legacy. Incrementing it leaves the payload
        // intact but makes the checksum fail, so this frame counts as an error instead of being
        // decoded.
        corrupt[11]++;
        var emg = new List<(double, double)>();
        // Six byte arrays are queued: three noise bytes, the CRC id frame 0x62, then the legacy
        // frames. The good status1 after the corrupt one shows that decoding resumes after a bad
        // frame.
        var (manager, device) = Connect(new byte[] { 0x55, 0x55, 0x55 }, Frames.Crc(0x62, id), status1, battery, corrupt, status1);
        // The handlers are attached after ConnectToDevice, so some frames may already be decoded.
        // The lists are locked because the events are raised off the test thread.
        manager.Device.EmgReceived += (t, a, b) => { lock (emg) emg.Add((a, b)); };
        var changed = new List<string>();
        manager.Device.PropertyChanged += (s, e) => { lock (changed) changed.Add(e.PropertyName); };
        try
        {
            // WaitFor gives up after its default 5000 ms and returns false, so a stalled decoder
            // fails the assertion instead of hanging the run.
            Assert.True(Frames.WaitFor(() => manager.Device.TotalPackets >= 6));
            var d = manager.Device;
            Assert.True(manager.IsConnected);
            Assert.True(d.IsConnected);
            Assert.Equal(DeviceType.MyoPlus4Pro, d.Type);
            Assert.Equal("myo420p", d.TypeId);
            // the one-channel ETS that names itself ctt120p has one channel
            Assert.Equal(1, DeviceTypeUtility.GetChannelCount(DeviceTypeUtility.DeviceIdToType("ctt120p")));
            lock (emg) Assert.Equal((12.5, 2.5), emg[0]);
            Assert.Equal(20.0, d.Threshold1, 3);
            Assert.Equal(TimeSpan.FromSeconds(0.5), d.RestTime);
            Assert.Equal(0.8, d.Battery, 3);
            // no USB stick here: the first frames still bring the EMG state that sessions require
            Assert.False(manager.HasUsbStick);
            Assert.Equal(DeviceState.Emg, d.State);
            // the started bit of the status reaches the property App watches to open the protocol screen
            Assert.True(d.IsStarted);
            lock (changed) Assert.Contains(nameof(Device.IsStarted), changed);
            Assert.Equal(EmgStim.Emg, d.EmgStim);
            Assert.Equal(2, d.ErrorPackets);
            Assert.Contains(d, manager.Devices);
        }
        finally { manager.Stop(); }
    }

    [Fact]
    public void LegacyDeviceTypeComesFromTheStatusNibble()
    {
        // high nibble 14: MyoPlus4, an older device that cannot report its id; the first frame also
        // moves the device to the EMG state, which forgets the type, so the second one names it again
        var frame = Frames.Legacy(1, 0xE9, 125, 1, 125, 1, 0, 0, 0, 0);
        // a resync may start at a legacy frame anywhere in the buffer
        Assert.True(ProtocolHelper.CanBeStartOfPacket(frame, 0, frame.Length));
        var (manager, _) = Connect(frame, frame);
        try
        {
            // Waiting for two packets ensures the second frame, the one that names the type again,
            // has been handled.
            Assert.True(Frames.WaitFor(() => manager.Device.TotalPackets >= 2));
            Assert.Equal(DeviceType.MyoPlus4, manager.Device.Type);
            // No 0x62 id frame is queued here, and the test expects DeviceTypeFromPacket to stay
            // false.
            Assert.False(manager.Device.DeviceTypeFromPacket);
        }
        finally { manager.Stop(); }
    }

    [Fact]
    public void SimulatorGivesEmgSamples()
    {
        var manager = new DeviceManager(null);
        var emg = new List<(double, double)>();
        // The handler is attached before Start, so emg[0] is the very first sample. The callbacks'
        // 0.5 and 0.25 come out as 200 and 100, a factor of 400 on both channels.
        manager.Device.EmgReceived += (t, a, b) => { lock (emg) emg.Add((a, b)); };
        manager.Start();
        manager.ConnectToDevice(new MouseDevice(() => 0.5, () => 0.25, default, 100));
        try
        {
            // Waiting for three samples shows that the simulator keeps producing, not just once.
            Assert.True(Frames.WaitFor(() => { lock (emg) return emg.Count >= 3; }));
            lock (emg) Assert.Equal((200.0, 100.0), emg[0]);
            Assert.Equal(DeviceType.EmgSimulator, manager.Device.Type);
            Assert.Equal(DeviceState.Emg, manager.Device.State);
        }
        finally { manager.Stop(); }
    }

    [Fact]
    public void DownloadsSessionStatistics()
    {
        // old statistics packets 0x0E..0x1A; the download completes when the first one comes a third time
        var frames = new List<byte[]>();
        // Two full rounds of the 13 ids 0x0E..0x1A are built, so 0x0E appears twice here.
        for (int round = 0; round < 2; round++)
            for (byte id = 0x0E; id <= 0x1A; id++)
                frames.Add(id == 0x0E ? Frames.Legacy(id, 2, 1, 10, 0, 0, 0, 10, 0, 0)   // 10 s × 3 of EMG
                    : id == 0x0F ? Frames.Legacy(id, 4, 3, 0, 0, 0, 0, 0, 0, 0)          // 4 onsets, 3 releases
                    : Frames.Legacy(id, 1, 1, 1, 1, 1, 1, 1, 1, 1));
        // This lone 0x0E is its third appearance, the one that ends the download.
        frames.Add(Frames.Legacy(0x0E, 2, 1, 10, 0, 0, 0, 10, 0, 0));
        var device = new TestDevice();
        var manager = new DeviceManager(null);
        DailyEntry entry = null;
        // The callback is registered before Start and disposed by using at the end of the test. It
        // sets entry from the reading side, which WaitFor polls.
        using var download = manager.Device.DownloadSession(e => entry = e);
        manager.Start();
        manager.ConnectToDevice(device);
        try
        {
            Assert.True(Frames.WaitFor(() => manager.Device.Connection != null));
            foreach (var f in frames) device.Frames.Enqueue(f);
            Assert.True(Frames.WaitFor(() => entry != null));
            Assert.Equal(TimeSpan.FromSeconds(30), entry.EmgTime);
            Assert.Equal(4, entry.Channel1.ValidOnsets);
            Assert.Equal(3, entry.Channel1.ValidReleases);
            // After completion the device stays in SessionStatistics while its collector reports
            // itself inactive.
            Assert.Equal(DeviceState.SessionStatistics, manager.Device.State);
            Assert.False(manager.Device.StatisticsCollector.IsActive);
        }
        finally { manager.Stop(); }
    }

    [Fact]
    public void DisconnectsOnSilenceAndReconnects()
    {
        // With SilenceMs at 100, the reader throws TimeoutException once 100 ms pass with an empty
        // queue, as a serial port read times out.
        var device = new TestDevice { SilenceMs = 100 };
        device.Frames.Enqueue(Frames.Legacy(1, 0x09, 125, 1, 250, 0x81, 200, 0, 5, 5));
        var manager = new DeviceManager(null);
        using var watcher = new DeviceWatcher(manager);
        var changed = new List<string>();
        watcher.DevicePropertyChanged += e => { lock (changed) changed.Add(e.PropertyName); };
        manager.Start();
        manager.ConnectToDevice(device);
        try
        {
            // A Threshold1 change relayed by the watcher proves the single frame was decoded
            // before the silence begins.
            Assert.True(Frames.WaitFor(() => { lock (changed) return changed.Contains(nameof(Device.Threshold1)); }));
            // Connects == 1 pins this check to the first connection, before any reconnect. The
            // type is expected back at Unknown once disconnected.
            Assert.True(Frames.WaitFor(() => !manager.Device.IsConnected && device.Connects == 1));
            Assert.Equal(DeviceType.Unknown, manager.Device.Type);
            // A reconnect calls ConnectAsync again, which increments Connects; the test allows up
            // to 3000 ms for it.
            Assert.True(Frames.WaitFor(() => device.Connects >= 2, 3000));
        }
        finally { manager.Stop(); }
    }

    [Fact]
    public void BluetoothLEDeviceIsDiscoveredConnectedAndDecoded()
    {
        var manager = new DeviceManager(null) { UseBluetooth = true, BluetoothClassicDisabled = true };
        var emg = 0;
        // Interlocked is used because the handler runs away from the test thread that reads emg.
        manager.Device.EmgReceived += (t, a, b) => Interlocked.Increment(ref emg);
        manager.Start();
        try
        {
            // Discovery gets up to 8000 ms and must find exactly one device.
            Assert.True(Frames.WaitFor(() => manager.BluetoothDevices.Count == 1, 8000));
            var found = manager.BluetoothDevices[0];
            Assert.Equal("MyoPlus4Pro", found.Name);
            Assert.Equal("A1B2", found.NorvovioId);
            Assert.Equal(DeviceType.MyoPlus4Pro, found.DeviceType);
            manager.ConnectToDevice(found);
            // Waiting for more than five samples and a nonzero threshold ensures both EMG and
            // status data have been decoded.
            Assert.True(Frames.WaitFor(() => emg > 5 && manager.Device.Threshold1 > 0));
            Assert.True(manager.IsBluetooth);
            Assert.Equal(DeviceType.MyoPlus4Pro, manager.Device.Type);
            Assert.Equal(20.0, manager.Device.Threshold1, 3);
            Assert.Equal(DeviceState.Emg, manager.Device.State);
        }
        finally { manager.Stop(); }
    }

    [Fact]
    public void ProgramCatalogueLookups()
    {
        var program = Program.GetProgram(ClinicalMode.MyoPlusContinence, 12);
        Assert.Equal("Prolapse", program.Name);
        Assert.Equal(PhaseType.Ets, Program.GetPhase(ClinicalMode.MyoPlusContinence, 12, 2).Type);
        Assert.Equal(PhaseType.StimSyn, Program.GetPhase(ClinicalMode.MyoPlusContinence, 12, 4).Type);
        // Program 0 has no catalogue entry, so the lookup returns null instead of throwing.
        Assert.Null(Program.GetProgram(ClinicalMode.MyoPlusContinence, 0));
        Assert.Equal(EmgEtsStim.ETS, DeviceHelper.GetTypeOfMode(ClinicalMode.MyoPlusContinence, 12));
        Assert.Equal(EmgEtsStim.ESTIM, DeviceHelper.GetTypeOfMode(ClinicalMode.MyoPlusContinence, 1));
        Assert.Equal(EmgEtsStim.EMG, DeviceHelper.GetTypeOfMode(ClinicalMode.OtherEMGCustom, 0));
        // Names combine a mode label with a program code. SineBravo programs 2 and 4 get different
        // labels and code formats.
        Assert.Equal("Urology - P2", DeviceHelper.GetProgramName(ClinicalMode.MyoPlusContinence, 2));
        Assert.Equal("EMG Custom - PC2", DeviceHelper.GetProgramName(ClinicalMode.SineBravo, 2));
        Assert.Equal("EMG-U - P01", DeviceHelper.GetProgramName(ClinicalMode.SineBravo, 4));
    }
}
