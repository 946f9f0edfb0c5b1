/*
 * Simulates a two-channel EMG device whose values come from two caller-supplied functions, paced
 * at a fixed sample rate. ConnectAsync returns a MouseReader as the connection, Connected fills a
 * Device with fixed EMG settings and restarts the sample clock, and each ReadPacketAsync call
 * waits for the next sample time, writes both channels and raises the EMG event. The field
 * nextSampleTime carries the schedule between calls.
 */
namespace ObnoTec.Communication
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public class MouseDevice : BaseDevice
    {
        private readonly Func<double> getEmg1;
        private readonly Func<double> getEmg2;
        private readonly CancellationToken token;
        private readonly double sampleRateHz;
        private readonly TimeSpan sampleInterval;
        private DateTime nextSampleTime = DateTime.MinValue;

        public MouseDevice(
            Func<double> getEmg1,
            Func<double> getEmg2,
            CancellationToken token = default(CancellationToken),
            double sampleRateHz = 16.0
        ) : base(DeviceKind.Other)
        {
            this.getEmg1 = getEmg1;
            this.getEmg2 = getEmg2;
            this.token = token;
            // Zero or negative rates fall back to 16 Hz, so the interval below is always finite;
            // at 16 Hz it is 62.5 ms.
            this.sampleRateHz = sampleRateHz <= 0 ? 16.0 : sampleRateHz;
            this.sampleInterval = TimeSpan.FromSeconds(1.0 / this.sampleRateHz);
        }

        public override Task<IConnection> ConnectAsync()
        {
            return Task.FromResult((IConnection)new MouseReader());
        }

        public void Connected(Device device)
        {
            device.LastConnected = DateTime.Now;
            device.Mode = DeviceMode.Emg;
            device.Type = DeviceType.EmgSimulator;
            device.State = DeviceState.Emg;
            device.EmgStim = EmgStim.Emg;
            device.Channel2State = OnOff.On;
            device.Trials = 5;
            device.WorkTime = TimeSpan.FromSeconds(5);
            device.RestTime = TimeSpan.FromSeconds(5);
            device.FirmwareVersion = "";
            device.Threshold1 = 100;
            device.Threshold2 = 100;
            device.EmgPerSecond = (int)Math.Round(sampleRateHz);
            nextSampleTime = DateTime.Now;
        }

        public async Task ReadPacketAsync(Device device)
        {
            var now = DateTime.Now;
            // If Connected was never called, the first read starts the schedule now instead of
            // counting from MinValue.
            if (nextSampleTime == DateTime.MinValue)
            {
                nextSampleTime = now;
            }

            if (now < nextSampleTime)
            {
                var wait = nextSampleTime - now;
                if (wait > TimeSpan.Zero)
                {
                    // Cancelling the token passed to the constructor makes this delay throw out of
                    // the read.
                    await Task.Delay(wait, token);
                    now = DateTime.Now;
                }
            }

            device.LastSeen = now;
            // Inputs are scaled by 400, so a function returning 0.5 gives 200.
            device.Channel1 = getEmg1() * 400;
            device.Channel2 = getEmg2() * 400;
            device.InvokeEmgReceived(now, device.Channel1, device.Channel2);

            // Advancing from the planned time rather than from now keeps small delays from adding
            // up as drift.
            nextSampleTime += sampleInterval;
            // If reads fall far behind, the schedule restarts from now, avoiding a burst of
            // catch-up samples: at 62.5 ms, with planned t and now t+200 ms, next becomes t+62.5,
            // which lags by 137.5 ms, so it is reset to now+62.5 ms.
            if (now - nextSampleTime > sampleInterval)
            {
                nextSampleTime = now + sampleInterval;
            }
        }
    }
}
