/*
 * A simulator built as a Device itself: it keeps two value functions, marks itself connectable
 * with an icon, returns a MouseReader as its connection and, once connected, sets EMG mode with
 * channel 2 on, five trials of 5 s work and 5 s rest, and both thresholds at 100.
 */
namespace ObnoTec.Communication
{
    using System;

    public class MouseDevice_ : Device
    {
        private Func<double> getEmg1;
        private Func<double> getEmg2;

        public override string Description
        {
            get
            {
                return "Mouse device simulator";
            }
        }

        public MouseDevice_(Func<double> getEmg1, Func<double> getEmg2)
        {
            this.getEmg1 = getEmg1;
            this.getEmg2 = getEmg2;

            this.IsConnectable = true;
            this.Icon = "mouseIcon";
        }

        public override IConnection Connect()
        {
            return new MouseReader();
        }

        public override void Connected()
        {
            LastConnected = DateTime.Now;
            Mode = DeviceMode.Emg;
            // Unlike MouseDevice, which reports EmgSimulator, this sets MouseSimulator.
            Type = DeviceType.MouseSimulator;
            State = DeviceState.Emg;
            EmgStim = EmgStim.Emg;
            Channel2State = OnOff.On;
            Trials = 5;
            WorkTime = TimeSpan.FromSeconds(5);
            RestTime = TimeSpan.FromSeconds(5);
            FirmwareVersion = "";
            Threshold1 = 100;
            Threshold2 = 100;
        }
    }
}
