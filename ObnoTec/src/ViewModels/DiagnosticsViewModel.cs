/*
 * Shows raw device packets for diagnostics: while capture runs, each packet from App.Device is
 * filtered, counted and appended to Data. Start and Stop attach and detach the PacketReceived
 * handler. Capture stops by itself after PacketsToCapture counted packets, or when the screen is
 * deactivated. SinglePacket narrows capture to one packet ID, DisplayBase is pushed to every
 * collected packet, and rows alternate a gray shade to group runs of packets. Clear empties the
 * list and counters but not the remaining capture count.
 */
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// This view model is responsible for the diagnostics screen.
    /// In this screen it's possible to access low level protocol information.
    /// </summary>
    public class DiagnosticsViewModel : ScreenViewModel
    {
        // Collections

        private ObservableCollection<PacketViewModel> _data;

        // Properties

        private Int32 _packets;

        /// <summary>
        /// Counts only packets that passed the filter; GoodPackets and BadPackets split this count
        /// by parity.
        /// </summary>
        public Int32 Packets
        {
            get { return _packets; }
            set
            {
                if (_packets != value)
                {
                    _packets = value;
                    NotifyChange(() => Packets);
                }
            }
        }

        private Int32 _goodPackets;

        public Int32 GoodPackets
        {
            get { return _goodPackets; }
            set
            {
                if (_goodPackets != value)
                {
                    _goodPackets = value;
                    NotifyChange(() => GoodPackets);
                }
            }
        }

        private Int32 _badPackets;

        public Int32 BadPackets
        {
            get { return _badPackets; }
            set
            {
                if (_badPackets != value)
                {
                    _badPackets = value;
                    NotifyChange(() => BadPackets);
                }
            }
        }

        private Int32 _bytesToCapture;

        public Int32 BytesToCapture
        {
            get { return _bytesToCapture; }
            set
            {
                if (_bytesToCapture != value)
                {
                    _bytesToCapture = value;
                    NotifyChange(() => BytesToCapture);
                }
            }
        }

        private Int32 _packetsToCapture;

        public Int32 PacketsToCapture
        {
            get { return _packetsToCapture; }
            set
            {
                if (_packetsToCapture != value)
                {
                    _packetsToCapture = value;
                    NotifyChange(() => PacketsToCapture);
                    NotifyChange(() => PacketsToCaptureText);
                }
            }
        }

        public String PacketsToCaptureText
        {
            // Zero is shown as "INF".
            get { return PacketsToCapture == 0 ? "INF" : PacketsToCapture.ToString(); }
        }

        private Int32 _singlePacket;

        public Int32 SinglePacket
        {
            get { return _singlePacket; }
            set
            {
                if (_singlePacket != value)
                {
                    _singlePacket = value;
                    NotifyChange(() => SinglePacket);
                    NotifyChange(() => IsAllPackets);
                }
            }
        }

        public Boolean IsAllPackets
        {
            // Zero means no packet-ID filter.
            get { return SinglePacket == 0; }
        }

        private NumberDisplayBase _displayBase;

        public NumberDisplayBase DisplayBase
        {
            get { return _displayBase; }
            set
            {
                if (_displayBase != value)
                {
                    _displayBase = value;
                    NotifyChange(() => DisplayBase);
                    // Pushes the new base to every collected packet. Data must already exist,
                    // which is why the constructor creates it before setting DisplayBase.
                    foreach(var packet in this.Data)
                    {
                    packet.DisplayBase = value;
                    }
                }
            }
        }

        public ObservableCollection<PacketViewModel> Data
        {
            get { return _data; }
            set
            {
                if (_data != value)
                {
                    _data = value;
                    NotifyChange(() => this.Data);
                }
            }
        }

        private Boolean _isStarted;

        public Boolean IsStarted
        {
            get { return _isStarted; }
            set
            {
                if (_isStarted != value)
                {
                    _isStarted = value;
                    NotifyChange(() => IsStarted);
                    NotifyChange(() => CanStart);
                    NotifyChange(() => CanStop);
                }
            }
        }

        // Nested Properties

        public Boolean CanStart
        {
            get { return !IsStarted; }
        }

        public Boolean CanStop
        {
            get { return IsStarted; }
        }

        // Constructors

        public DiagnosticsViewModel()
        {
            this.Data = new System.Collections.ObjectModel.ObservableCollection<PacketViewModel>();
            PacketsToCapture = 50;
            DisplayBase = NumberDisplayBase.Decimal;
        }

        // Events

        public override void Deactivate()
        {
            Stop();
        }

        // Actions

        Int32 packetsToCaptureLeft;

        public void Start()
        {
            // The countdown is reset from PacketsToCapture on each start, so a later change to
            // PacketsToCapture applies only at the next Start.
            packetsToCaptureLeft = PacketsToCapture;
            IsStarted = true;
            // The handler is attached only after the countdown and IsStarted are set.
            App.Device.PacketReceived += Device_PacketReceived;
        }

        public void Stop()
        {
            // Also called from Deactivate, so leaving the screen detaches the handler.
            App.Device.PacketReceived -= Device_PacketReceived;
            IsStarted = false;
        }

        public void Clear()
        {
            this.Data.Clear();
            Packets = 0;
            GoodPackets = 0;
            BadPackets = 0;
        }

        public override void Close()
        {
            // Closing returns to the patients screen.
            Show.Screen(new PatientsViewModel(), false);
        }

        protected override string GetScreenName()
        {
            return Translate.String("Diagnostics");
        }

        private void Device_PacketReceived(DateTime time, bool parityOk, byte[] buffer)
        {
            // 1. receive packet only if the current packet ID matches the collected data or if all packets are received.
            if ((SinglePacket == 0) || ((parityOk) && (buffer.Length > 1) && (SinglePacket == DeviceHelper.GetPacketId(buffer))))
            {
                // Reached for every packet when SinglePacket is 0. Otherwise only packets with
                // good parity, more than one byte and the matching ID get here, so a filtered
                // capture never counts a bad packet.
                Packets++;
                if (parityOk) GoodPackets++; else BadPackets++;
                // The previous row decides the shade: it is kept while byte 1 rises and flipped
                // otherwise. Example: after a row with byte 1 = 3 and Gray false, byte 1 = 5 stays
                // false and a following 2 turns true. The first row is never gray, and rows of one
                // byte or less keep the shade.
                var lastpacket = this.Data.LastOrDefault();
                this.Data.Add(new PacketViewModel()
                {
                    Data = buffer,
                    DisplayBase = DisplayBase,
                    IsParityOk = parityOk,
                    Gray = lastpacket != null && (lastpacket.Data.Length <= 1 || buffer.Length <= 1 || lastpacket.Data[1] < buffer[1] ? lastpacket.Gray : !lastpacket.Gray)
                });
                // Each counted packet uses up one step of the countdown; with 50 the capture stops
                // after the 50th.
                if (--packetsToCaptureLeft == 0)
                {
                    Stop();
                }
            }
        }
    }
}
