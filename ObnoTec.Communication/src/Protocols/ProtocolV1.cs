/*
 * Parses a device's byte stream into packets and applies their contents to a Device.
 * ReadPacketAsync is the entry point and is called repeatedly. It fills a 256-byte receive buffer
 * from the connection, recognises fixed 12-byte packets and length-prefixed packets, reports
 * unrecognised leading bytes as bad packets, and passes each good packet through
 * GoodPacketReceived to ReadOnePacket. Ids 14 to 26 go to statistics handlers that fill the
 * collector's current daily entry; other ids update live status and EMG, then reach a per-id
 * handler. Statistics handlers share counters and a copy of the previous packet, so their results
 * depend on packets arriving in id order.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ObnoTec.Communication.Protocols
{
    using System;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    /// <summary>
    /// Handlers are virtual. Because the constructor reflects over the runtime type, a derived
    /// class's own ReadPacketN or ReadStatsPacketN methods are registered as well.
    /// </summary>
    public class ProtocolV1 : Protocol
    {
        /// <summary>
        /// Used twice: as the smoothing window of the error rate, and as the count of unmatched
        /// bytes after which a baud rate switch is attempted.
        /// </summary>
        private const int errorRateLength = 100;

        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Lookup tables indexed by the code the device sends; codes past the end are ignored by
        /// the readers.
        /// </summary>
        private static readonly ushort[] stimWidths = { 50, 75, 100, 125, 150, 200, 250, 300, 450 };
        private static readonly byte[] stimRates = { 2, 10, 20, 30, 40, 50, 60, 70, 80, 100 };

        private DateTime lastPing = DateTime.Now;
        /// <summary>
        /// Counts EMG packets modulo 3, so the device's channel properties are refreshed on every
        /// third EMG packet.
        /// </summary>
        private int emgCounter = 0;
        /// <summary>
        /// Number of valid bytes at the start of buffer; everything past it is stale.
        /// </summary>
        private int bufferSize = 0;
        /// <summary>
        /// Bytes read since the last recognised packet; it is reset only when a packet is matched.
        /// </summary>
        private int badBytes = 0;

        /// <summary>
        /// Indexed by packet id; entries stay null for ids without a handler, and null entries are
        /// skipped at dispatch.
        /// </summary>
        private Action<DateTime, Device, Byte[]>[] readPacketFunctions = new Action<DateTime, Device, byte[]>[256];
        private Action<DailyEntry, Byte[]>[] readStatsFunctions = new Action<DailyEntry, byte[]>[256];

        /// <summary>
        /// Receive buffer. When it is full, ReadPacketAsync discards leading bytes before reading
        /// more.
        /// </summary>
        protected byte[] buffer = new byte[256];
        protected DateTime lastPacket;
        protected DeviceType deviceType;
        /// <summary>
        /// Holds the first 12 bytes of the previous statistics packet, so Read3ByteValue can join
        /// values that span two packets.
        /// </summary>
        private byte[] lastBuffer = new byte[12];

        /// <summary>
        /// Start at 1 so that packets 18 to 20 divide by at least 1 even if packet 17 has not
        /// arrived yet.
        /// </summary>
        private int workSecCounter = 1;
        private int restSecCounter = 1;
        /// <summary>
        /// Built across two statistics packets: packet 21 sets the low byte and packet 26 adds the
        /// high byte.
        /// </summary>
        private double WrkSec_Lk = 0;

        /// <summary>
        /// While positive, ReadPhaseAndLockStatus ignores the decoded state and counts this down by
        /// one per packet.
        /// </summary>
        protected int stateCounter = 0;

        public ProtocolV1()
            : base()
        {
            // Method names such as ReadPacket12 or ReadStatsPacket20 yield the id from the digits,
            // and the method becomes that id's handler.
            Regex regexReadPacket = new Regex(@"^ReadPacket(\d+)$");
            Regex regexReadStatsPacket = new Regex(@"^ReadStatsPacket(\d+)$");

            var methods = this.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (var methodInfo in methods)
            {
                var match = regexReadPacket.Match(methodInfo.Name);

                if (match.Success)
                {
                    int index = int.Parse(match.Groups[1].Value);
                    // Binds the delegate to this instance. Each handler therefore needs exactly
                    // the matching parameter list.
                    readPacketFunctions[index] = (Action<DateTime, Device, byte[]>)
                        Delegate.CreateDelegate(typeof(Action<DateTime, Device, byte[]>), this, methodInfo);
                }

                match = regexReadStatsPacket.Match(methodInfo.Name);

                if (match.Success)
                {
                    int index = int.Parse(match.Groups[1].Value);
                    readStatsFunctions[index] = (Action<DailyEntry, byte[]>)
                        Delegate.CreateDelegate(typeof(Action<DailyEntry, byte[]>), this, methodInfo);
                }
            }
        }

        public override void Initialize(Device device, IConnection reader)
        {
            this.lastPacket = DateTime.Now;
        }

        public override async Task ReadPacketAsync(Device device, IConnection reader)
        {
            // The device name is requested only until a type has been learned from a packet
            // (ReadPacket98 sets DeviceTypeFromPacket).
            if (!device.DeviceTypeFromPacket && DeviceTypeUtility.ShouldRequestId(device.Type))
            {
                await reader.NameAsync().ConfigureAwait(false);
            }

            await reader.PingAsync().ConfigureAwait(false);

            // With a full buffer nothing more can be read. The first byte is dropped, along with
            // every byte up to the next possible packet start, or all bytes if none is found, and
            // they are reported as one bad packet.
            if (bufferSize == buffer.Length)
            {
                for (int i = 1; i <= bufferSize; ++i)
                {
                    if (i == bufferSize || ProtocolHelper.CanBeStartOfPacket(buffer, i, bufferSize))
                    {
                        this.BadPacketReceived(device, buffer, i);
                        ShiftBuffer(i);
                        break;
                    }
                }
            }

            // Reads only into the free tail of the buffer, after the bytes kept from earlier
            // calls.
            int value = await reader.ReadBytesAsync(buffer, bufferSize, buffer.Length - bufferSize).ConfigureAwait(false);

            badBytes += value;
            bufferSize += value;

            if (value > 0)
            {
                // The scan needs at least five buffered bytes. Whenever a packet or junk is
                // removed, i is set to -1 so the scan restarts at offset 0 on the shortened
                // buffer.
                for (int i = 0; i < bufferSize - 4; ++i)
                {
                    // Length-prefixed packet found at offset i.
                    if (ProtocolHelper.CheckParity2(buffer, i, bufferSize - i))
                    {
                        // Bad packet
                        if (i > 0)
                        {
                            // Bytes before a recognised packet are junk and are removed as one bad
                            // packet; the rescan then finds the packet at offset 0.
                            this.BadPacketReceived(device, buffer, i);
                            ShiftBuffer(i);
                        }
                        else
                        {
                            // Byte 1 holds the length; the whole packet occupies length + 4 bytes.
                            // For example, length 8 removes 12 bytes: one by the raw shift (with
                            // --bufferSize), then 11 by ShiftBuffer(length + 3).
                            byte length = buffer[1];
                            if (this.CheckDeviceType(device, buffer, 1))
                            {
                                // GoodPacketReceived shifts the array by one byte itself, so the
                                // packet id lands at index 1, where ReadOnePacket expects it.
                                this.GoodPacketReceived(device, buffer, 1, length + 4);
                            }
                            else
                            {
                                // Does the same one-byte raw shift when the packet is rejected, so
                                // the removal below stays the same length.
                                ShiftBuffer(buffer, 1);
                            }
                                
                            // The raw shifts above do not touch bufferSize, so the one byte is
                            // accounted for here.
                            --bufferSize;
                            ShiftBuffer(length + 3);
                        }

                        badBytes = 0;
                        i = -1;
                    }
                    else
                    {
                        // A length-prefixed packet that has started but is not complete stops the
                        // scan, and the call waits for more bytes. Otherwise a fixed 12-byte
                        // packet is tried, but only when 12 bytes are available from i.
                        if (ProtocolHelper.IsStartOfPacket2(buffer, i, bufferSize - i))
                        {
                            break;
                        }
                        else if (i <= bufferSize - 12 && ProtocolHelper.CheckParity(buffer, i))
                        {
                            if (i > 0)
                            {
                                this.BadPacketReceived(device, buffer, i);
                                ShiftBuffer(i);
                            }
                            else
                            {
                                if (this.CheckDeviceType(device, buffer, 0))
                                {
                                    // Good packet 12 length
                                    this.GoodPacketReceived(device, buffer, 0, 12);
                                }
                                // The 12 bytes are removed even when the device type check rejects
                                // the packet.
                                ShiftBuffer(12);
                            }

                            badBytes = 0;
                            i = -1;
                        }
                    }
                }
            }

            // If more than 100 bytes arrive without any packet, a baud rate switch is tried. The
            // counter resets only when the switch reports success, so a failed switch is retried
            // on the next call.
            if (badBytes > errorRateLength && await reader.SwitchBaudRateAsync().ConfigureAwait(false))
            {
                badBytes = 0;
            }
        }

        /// <summary>
        /// length is the number of leading buffer bytes that were discarded.
        /// </summary>
        protected virtual void BadPacketReceived(Device device, byte[] buffer, int length)
        {
            device.InvokePacketReceived(DateTime.Now, false, buffer, 0, length);

            ++device.ErrorPackets;
            ++device.TotalPackets;

            // Moves the rate one hundredth of the way toward 1, which equals rate + (1 - rate) /
            // 100.
            device.ErrorRate = (device.ErrorRate * (errorRateLength - 1) + 1) / errorRateLength;
        }

        protected virtual void GoodPacketReceived(Device device, byte[] buffer, int shift, int length)
        {
            // The first good packet from a disconnected device resets it into the EMG state.
            if (device.State == DeviceState.NotConnected || device.State == DeviceState.NoUsbStick)
            {
                device.Reset(DeviceState.Emg, 0);
            }

            this.lastPacket = DateTime.Now;
            // Subscribers receive the raw bytes, before the one-byte shift applied to
            // length-prefixed packets.
            device.InvokePacketReceived(this.lastPacket, true, buffer, 0, length);

            if (shift > 0)
            {
                ShiftBuffer(buffer, shift);
            }

            this.ReadOnePacket(this.lastPacket, device, buffer);

            ++device.TotalPackets;
            // Decays the rate by one hundredth toward 0; together with BadPacketReceived this
            // forms a moving average over about 100 packets.
            device.ErrorRate = device.ErrorRate * (errorRateLength - 1) / errorRateLength;
        }

        protected virtual void ReadOnePacket(DateTime now, Device device, byte[] buffer)
        {
            byte packetId = buffer[1];

            // Ids 14 to 26 are the statistics ids, matching ReadStatsPacket14 to
            // ReadStatsPacket26.
            if (14 <= packetId && packetId <= 26)
            {
                ReadOldStatisticsPacket(now, device, packetId, buffer);
            }
            else
            {
                ReadStatusPacket(now, device, buffer, packetId);
            }
        }

        protected virtual void ReadStatusPacket(DateTime now, Device device, byte[] buffer, byte packetId)
        {
            // Ids 0 to 13 carry a status byte at index 2. Ids 0 to 7 also carry EMG at 3..4 and,
            // for two-channel devices, at 5..6. Ids 8 and up use those bytes for other fields.
            if (packetId <= 13)
            {
                ReadStatus(device, buffer[2]);
            }

            if (packetId <= 7)
            {
                var channel1 = ReadEmg(buffer, 3);
                var channel2 = device.HasTwoChannels ? ReadEmg(buffer, 5) : 0;

                // The EMG event fires for every packet, but the device properties are written only
                // when the counter wraps to 0, i.e. every third packet.
                if ((this.emgCounter = (this.emgCounter + 1) % 3) == 0)
                {
                    device.Channel1 = channel1;
                    device.Channel2 = channel2;
                }

                device.InvokeEmgReceived(now, channel1, channel2);
            }

            this.ReadPacketX(now, device, buffer, packetId);
        }

        protected virtual void ReadOldStatisticsPacket(DateTime now, Device device, byte packetId, byte[] buffer)
        {
            // dailyLocker comes from the base class and serialises changes to the statistics
            // collector.
            lock (dailyLocker)
            {
                var collector = device.StatisticsCollector;
                device.State = DeviceState.SessionStatistics;
                // Cached for ReadStatsPacket19 and ReadStatsPacket20, which receive only the entry
                // and the bytes.
                deviceType = device.Type;

                if (collector != null && collector.IsValid(false))
                {
                    // The entry is keyed by default(DateTime).Date, so every statistics packet
                    // lands in the same entry.
                    var added = collector.GetOrAdd(default(DateTime).Date, packetId);
                    this.ReadStatsPacketX(collector.CurrentEntry, buffer, packetId);

                    // Copied after the handler runs, so the handler still sees the previous
                    // packet's bytes through Read3ByteValue.
                    Array.Copy(buffer, lastBuffer, lastBuffer.Length);

                    // When GetOrAdd reports true for the entry's initial packet id: the first such
                    // occurrence raises InitialChannel from 0, and a later one, with
                    // InitialChannel above 0, completes the collector and skips Progress.
                    if (added && packetId == collector.CurrentEntry.InitialPacket)
                    {
                        if (collector.CurrentEntry.InitialChannel > 0)
                        {
                            collector.Complete();
                            return;
                        }

                        ++collector.CurrentEntry.InitialChannel;
                    }

                    collector.Progress();
                }
            }
        }

        protected void ReadPacketX(DateTime now, Device device, byte[] buffer, byte packetId)
        {
            // Ids with no registered handler do nothing here.
            this.readPacketFunctions[packetId]?.Invoke(now, device, buffer);
        }

        protected void ReadStatsPacketX(DailyEntry entry, byte[] buffer, byte packetId)
        {
            readStatsFunctions[packetId]?.Invoke(entry, buffer);
        }

        private bool CheckDeviceType(Device device, byte[] buffer, int offset)
        {
            DeviceTypeUtility.CheckDeviceType(device, buffer, offset);
            var deviceType = device.Type;
            var protocolType = Protocol.GetProtocolByDeviceType(deviceType);

            // If the detected type belongs to another protocol class, the device is reset with its
            // state kept and handed a new instance of that class. The type is read before Reset
            // and assigned again after it. Activator requires that class to have a parameterless
            // constructor. The packet is then rejected so this protocol does not parse it.
            if (deviceType != DeviceType.Unknown && this.GetType() != protocolType)
            {
                device.Reset(device.State, 0);
                device.Type = deviceType;
                device.SwitchProtocol((Protocol)Activator.CreateInstance(protocolType));

                // Wrong packet
                return false;
            }

            return true;
        }

        protected virtual void ReadPacket1(DateTime now, Device device, byte[] buffer)
        {
            // Little-endian value in tenths; for example, bytes 0xF4, 0x01 give 500, which becomes
            // 50.0.
            device.Threshold1 = ReadShort(buffer, 7, false) * 0.1;
            device.WorkTime = ReadTime(buffer[9]);
            device.RestTime = ReadTime(buffer[10]);
        }

        protected virtual void ReadPacket2(DateTime now, Device device, byte[] buffer)
        {
            device.Trials = buffer[7];
            device.SoundVolume = buffer[8];
            device.Threshold2 = buffer[9];
            ReadEmgMode(device, buffer[10]);
        }

        protected virtual void ReadPacket3(DateTime now, Device device, byte[] buffer)
        {
            device.SetMode((DeviceMode)buffer[7]);
            device.SoundForStim = buffer[8];

            // An index outside the table leaves the previous width or rate unchanged; for example,
            // code 2 gives a width of 100.
            if (buffer[9] < stimWidths.Length)
            {
                device.StimWidth = stimWidths[buffer[9]];
            }

            if (buffer[10] < stimRates.Length)
            {
                device.StimRate = stimRates[buffer[10]];
            }
        }

        protected virtual void ReadPacket4(DateTime now, Device device, byte[] buffer)
        {
            device.RampUp = ReadRamp(buffer[7]);
            // Byte 10 is a whole number of minutes.
            device.Time = TimeSpan.FromMinutes(buffer[10]);
        }

        protected virtual void ReadPacket5(DateTime now, Device device, byte[] buffer)
        {
            ReadOldPhaseAndLockStatus(device, buffer[7]);

            device.Program = buffer[8];
            device.ElectrodeDischargeTime = buffer[9];
            // Derived from whatever state the device already holds; ReadOldPhaseAndLockStatus does
            // not set the state.
            device.ClinicalMode = ToClinicalMode(device.State);
        }

        protected virtual void ReadPacket6(DateTime now, Device device, byte[] buffer)
        {
            // The high byte is sent one higher than its value; for example, bytes 200, 1 give 200
            // / 255, about 0.78.
            device.Battery = ReadShort(buffer, 7, true) / 255.0;
        }

        protected virtual void ReadPacket7(DateTime now, Device device, byte[] buffer)
        {
            device.SegmentCountdown = buffer[9];
            device.TrialsCountdown = buffer[10];
        }

        /// <summary>
        /// Ids 8 and up carry no EMG, so this layout uses bytes 3 onward for the settings that
        /// ReadPacket3 and ReadPacket1 read at 7 onward.
        /// </summary>
        protected virtual void ReadPacket8(DateTime now, Device device, byte[] buffer)
        {
            device.SetMode((DeviceMode)buffer[3]);
            device.SoundForStim = buffer[4];
            device.WorkTime = ReadTime(buffer[8]);
            device.RestTime = ReadTime(buffer[9]);
        }

        protected virtual void ReadPacket9(DateTime now, Device device, byte[] buffer)
        {
            ReadOldPhaseAndLockStatus(device, buffer[3]);

            device.Program = buffer[4];
            device.ElectrodeDischargeTime = buffer[5];
            device.Battery = ReadShort(buffer, 7, true) / 255.0;
            device.ClinicalMode = ToClinicalMode(device.State);
        }

        protected virtual void ReadPacket10(DateTime now, Device device, byte[] buffer)
        {
            if (buffer[3] < stimWidths.Length)
            {
                device.StimWidth = stimWidths[buffer[3]];
            }

            if (buffer[4] < stimRates.Length)
            {
                device.StimRate = stimRates[buffer[4]];
            }

            device.RampUp = ReadRamp(buffer[5]);
            device.WorkTime = ReadTime(buffer[6]);
            device.RestTime = ReadTime(buffer[7]);
            device.Time = TimeSpan.FromMinutes(buffer[8]);
        }

        protected virtual void ReadPacket11(DateTime now, Device device, byte[] buffer)
        {
            // The two bytes are not adjacent: low at 5, high at 7. For example, 0x10 and 0x02 give
            // 0x0210 = 528.
            device.TensTimeCounter = (UInt16)(buffer[5] + (buffer[7] << 8));
            device.PowerOffCounter = buffer[6];
        }

        protected virtual void ReadPacket12(DateTime now, Device device, byte[] buffer)
        {
            device.Stim1 = buffer[3];
            device.Stim2 = device.Type == DeviceType.Magna && device.Mode == DeviceMode.Ets ?  
                0 // When Magna is in ETS don't use second stimulation
                : buffer[9];

            // The last two arguments, for further stimulation channels, are passed as 0.
            device.InvokeStimReceived(now, device.Stim1, device.Stim2, 0, 0);
        }

        /// <summary>
        /// Registered for id 13 but does nothing, so that id only updates the status byte unless a
        /// subclass overrides it.
        /// </summary>
        protected virtual void ReadPacket13(DateTime now, Device device, byte[] buffer)
        { }

        /// <summary>
        /// Reads a 3-byte little-endian value from index. Positions below 2 are taken from bytes 9
        /// and 10 of the previous statistics packet. For example, index 0 reads the previous
        /// packet's bytes 9 and 10 plus this packet's byte 2.
        /// </summary>
        private int Read3ByteValue(byte[] buffer, int index)
        {
            int result = 0, shift = 1;
            for (int i = 0; i < 3; ++i)
            {
                result += shift * (index < 2 ? this.lastBuffer[index + 9] : buffer[index]);
                ++index;
                shift *= 256;
            }
            // A high byte of 255 yields 0; for example, 0x10, 0x27, 0x00 gives 10000.
            return (result & 0x00FF0000) == 0x00FF0000 ? 0 : result;
        }

        protected virtual void ReadStatsPacket14(DailyEntry entry, byte[] buffer)
        {
            int no255_0 = buffer[2];
            int no255_1 = buffer[3];
            // For example, bytes 3 and 2 at indexes 2 and 3, and 60 at index 4, give 300 seconds.
            // Mode byte 1 then stores that 300 seconds as StimTime. Mode values other than the six
            // listed leave the entry unchanged.
            var forEach = TimeSpan.FromSeconds(buffer[4] * (no255_0 + no255_1));
            var mode = buffer[8];

            if (mode == 10 || mode == 0)
            {
                entry.EmgTime = forEach;
            }
            else if (mode == 50 || mode == 1)
            {
                entry.StimTime = forEach;
            }
            else if (mode == 100 || mode == 2)
            {
                entry.EtsTime = forEach;
            }
        }

        protected virtual void ReadStatsPacket15(DailyEntry entry, byte[] buffer)
        {
            entry.Channel1.ValidOnsets = ReadNo255(buffer[2]);
            entry.Channel1.ValidReleases = ReadNo255(buffer[3]);
        }

        protected virtual void ReadStatsPacket16(DailyEntry entry, byte[] buffer)
        {
            entry.Stim1 = buffer[9];
            entry.Stim2 = buffer[10];
        }

        protected virtual void ReadStatsPacket17(DailyEntry entry, byte[] buffer)
        {
            // Clamped to at least 1 and kept in fields for packets 18 to 20, so packet 17 must
            // precede them to give that entry's counters.
            workSecCounter = Math.Max(1, (int)ReadShort(buffer, 2, false));
            restSecCounter = Math.Max(1, (int)ReadShort(buffer, 4, false));
            // Integer division runs before scaling; for example, 12345 / 100 gives 123, and then
            // 12.3.
            entry.Channel1.WorkAverage = (Read3ByteValue(buffer, 6) / workSecCounter) * 0.1;
        }

        protected virtual void ReadStatsPacket18(DailyEntry entry, byte[] buffer)
        {
            // Offset 0 reaches back into the bytes saved from packet 17.
            entry.Channel2.WorkAverage = (Read3ByteValue(buffer, 0) / workSecCounter) * 0.1;
            entry.Channel1.RestAverage = (Read3ByteValue(buffer, 3) / restSecCounter) * 0.1;
            entry.Channel2.RestAverage = (Read3ByteValue(buffer, 6) / restSecCounter) * 0.1;
        }

        protected virtual void ReadStatsPacket19(DailyEntry entry, byte[] buffer)
        {
            // ST3200 device set 20 packet is altered to accommodate information expected in set 19 packet.  There are no deviations in old device.
            if (deviceType == DeviceType.ST3200)
            {
                entry.Channel1.WorkAverageDeviation = -1;
            }
            else
            {
                // Same truncating division, with a divisor four times the work seconds.
                entry.Channel1.WorkAverageDeviation = (Read3ByteValue(buffer, 6) / (workSecCounter * 4)) * 0.1;
            }
        }

        protected virtual void ReadStatsPacket20(DailyEntry entry, byte[] buffer)
        {
            // ST3200 device set 20 packet is altered.
            if (deviceType == DeviceType.ST3200)
            {
                entry.Channel2.WorkAverageDeviation = -1;
                entry.Channel1.RestAverageDeviation = -1;
                entry.Channel2.RestAverageDeviation = -1;
            }
            else
            {
                entry.Channel2.WorkAverageDeviation = (Read3ByteValue(buffer, 0) / (workSecCounter * 4)) * 0.1;
                entry.Channel1.RestAverageDeviation = (Read3ByteValue(buffer, 3) / (restSecCounter * 4)) * 0.1;
                entry.Channel2.RestAverageDeviation = (Read3ByteValue(buffer, 6) / (restSecCounter * 4)) * 0.1;
            }
            // Peak in tenths from bytes 9 and 10; this is read for every device type.
            entry.Channel1.Peak = ReadShort(buffer, 9, false) * 0.1;
        }

        protected virtual void ReadStatsPacket21(DailyEntry entry, byte[] buffer)
        {
            entry.Channel2.Peak = ReadShort(buffer, 2, false) * 0.1;
            WrkSec_Lk = buffer[10];
        }

        protected virtual void ReadStatsPacket22(DailyEntry entry, byte[] buffer)
        {
            int valid1 = entry.Channel1.ValidOnsets;
            int valid2 = entry.Channel1.ValidReleases;

            if (valid1 > 0)
            {
                // Needs ValidOnsets from packet 15. Integer division first, with a floor of 0.1: a
                // total of 250 over 10 onsets gives 2.5, while 5 over 10 gives 0 and becomes 0.1.
                entry.Channel1.AverageOnset = Math.Max(0.1, (ReadShort(buffer, 7, false) / valid1) * 0.1);
            }

            if (valid2 > 0)
            {
                entry.Channel1.AverageRelease = Math.Max(0.1, (ReadShort(buffer, 9, false) / valid2) * 0.1);
            }
        }

        protected virtual void ReadStatsPacket23(DailyEntry entry, byte[] buffer)
        {
            this.Read3ByteValue(buffer, 2);
            this.Read3ByteValue(buffer, 5);
            this.Read3ByteValue(buffer, 8);
        }

        protected virtual void ReadStatsPacket24(DailyEntry entry, byte[] buffer)
        {
            this.Read3ByteValue(buffer, 2);
            this.Read3ByteValue(buffer, 5);
            this.Read3ByteValue(buffer, 8);
        }
        protected virtual void ReadStatsPacket25(DailyEntry entry, byte[] buffer)
        {
            ReadShort(buffer, 2, false);
            ReadShort(buffer, 4, false);
            ReadShort(buffer, 6, false);
            ReadShort(buffer, 8, false);
        }

        protected virtual void ReadStatsPacket26(DailyEntry entry, byte[] buffer)
        {
            // Adds the high byte to the low byte stored by packet 21.
            WrkSec_Lk += buffer[2] * 256;
            ReadShort(buffer, 3, false);
            this.Read3ByteValue(buffer, 5);
            this.Read3ByteValue(buffer, 8);
        }

        protected virtual void ReadPacket98(DateTime now, Device device, byte[] buffer)
        {
            var typeId = ReadStringPacket(buffer);
            var type = DeviceTypeUtility.DeviceIdToType(typeId);

            if (type != DeviceType.Unknown)
            {
                device.Type = type;
                // Once set, this flag stops ReadPacketAsync from requesting the device name.
                device.DeviceTypeFromPacket = true;
                device.TypeId = typeId;
            }
        }

        protected virtual void ReadPacket99(DateTime now, Device device, byte[] buffer)
        {
            device.InvokeDebug(ReadStringPacket(buffer));
        }

        /// <summary>
        /// IsPaused is the inverse of bit 3: the device counts as paused when that bit is clear.
        /// </summary>
        protected virtual void ReadStatus(Device device, byte status)
        {
            device.IsStarted = SerialPortExtensions.HasBit(status, 0);
            device.WorkRest = SerialPortExtensions.HasBit(status, 1) ? WorkRest.Rest : WorkRest.Work;
            device.EmgStim = SerialPortExtensions.HasBit(status, 2) ? EmgStim.Stim : EmgStim.Emg;
            device.IsPaused = !SerialPortExtensions.HasBit(status, 3);
        }

        protected virtual void ReadEmgMode(Device device, byte emg)
        {
            device.Filter2 = SerialPortExtensions.HasBit(emg, 0) ? WideNarrow.Narrow : WideNarrow.Wide;
            device.Filter1 = SerialPortExtensions.HasBit(emg, 1) ? WideNarrow.Narrow : WideNarrow.Wide;
            device.Channel2State = SerialPortExtensions.HasBit(emg, 2) ? OnOff.On : OnOff.Off;
            device.ThresholdRatio = SerialPortExtensions.HasBit(emg, 3) ? ThresholdRatio.MinMax : ThresholdRatio.MaxOnly;
            device.ThresholdType = SerialPortExtensions.HasBit(emg, 4) ? AutoManual.Manual : AutoManual.Auto;
            device.FeedbackInhibit = SerialPortExtensions.HasBit(emg, 5) ? OnOff.On : OnOff.Off;
            // The top two bits give the sound mode; for example, 0x40 gives 1 and 0xC0 gives 3.
            device.BiofeedbackSound = (SoundMode)((emg & 0xC0) >> 6);
        }

        protected static void ReadPhaseType(Device device, byte type)
        {
            // 255 leaves the previous phase type in place.
            if (type != 255) device.CurrentPhaseType = (CurrentPhaseType)type;
        }

        protected static ClinicalMode ToClinicalMode(DeviceState state)
        {
            switch (state)
            {
                case DeviceState.Emg:
                    return ClinicalMode.OtherEMGCustom;
                case DeviceState.Stim:
                    return ClinicalMode.OtherSTIMCustom;
                case DeviceState.Ets:
                    return ClinicalMode.OtherETSCustom;
                default:
                    return ClinicalMode.Unknown;
            }
        }

        protected void ReadPhaseAndLockStatus(Device device, byte flags)
        {
            device.Channel1Status = SerialPortExtensions.HasBit(flags, 0) ? EmgStim.Emg : EmgStim.Stim;
            device.Channel2Status = SerialPortExtensions.HasBit(flags, 1) ? EmgStim.Emg : EmgStim.Stim;
            device.Channel3Status = SerialPortExtensions.HasBit(flags, 2) ? EmgStim.Emg : EmgStim.Stim;
            device.Channel4Status = SerialPortExtensions.HasBit(flags, 3) ? EmgStim.Emg : EmgStim.Stim;

            // Bits 4 and 5 give 0 to 3, and adding 1 makes the state value 1 to 4; for example,
            // flags 0x20 give 3.
            var state = (DeviceState)(1 + ((flags & 0x30) >> 4));

            if (state != DeviceState.NotConnected)
            {
                if (stateCounter > 0)
                {
                    --stateCounter;
                }
                else
                {
                    device.State = state;
                }
            }

            device.IsLocked = SerialPortExtensions.HasBit(flags, 6);
            device.AlternatingSynchronous = SerialPortExtensions.HasBit(flags, 7)
                ? AlternatingSynchronous.Synchronous
                : AlternatingSynchronous.Alternating;
        }

        protected static DateTime ReadDate(byte[] buffer, int offset = 3)
        {
            try
            {
                // Invalid components such as month 0 or 13 make the DateTime constructor throw,
                // and the method returns DateTime.MinValue.
                int year = 2000 + buffer[offset];
                byte month = buffer[offset + 1];
                byte day = buffer[offset + 2];
                return new DateTime(year, month, day);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        protected static TimeSpan ReadTime(byte b)
        {
            // 255 gives zero, 110 gives half a second, and any other value is whole seconds.
            return b == 255 ? TimeSpan.Zero : (b == 110 ? TimeSpan.FromSeconds(0.5) : TimeSpan.FromSeconds(b));
        }

        protected static double ReadRamp(byte b)
        {
            // Tenths of a second; for example, 25 gives 2.5, and 255 gives 0.
            return ReadNo255(b) * 0.1;
        }

        protected static byte ReadNo255(byte b)
        {
            return b == 255 ? (byte)0 : b;
        }

        protected static ushort ReadShort(byte[] buffer, int offset, bool plusOne)
        {
            var low = buffer[offset];
            // With plusOne and a high byte of 0, high becomes -1. The sum then wraps when cast to
            // ushort: low 10 gives 65290.
            var high = buffer[offset + 1] - (plusOne ? 1 : 0);
            return (ushort)(low + (high << 8));
        }

        protected static uint ReadLong(byte[] buffer, int offset)
        {
            var message = buffer[offset];
            var sbyte1 = buffer[offset + 1];
            var sbyte2 = buffer[offset + 2];
            var elapsedHighPartMs = buffer[offset + 3];
            // Little-endian 32-bit value; the cast keeps the bit pattern when the top byte is 128
            // or more.
            return (uint)(message + (sbyte1 << 8) + (sbyte2 << 16) + (elapsedHighPartMs << 24));
        }

        protected static double ReadEmg(byte[] buffer, int offset)
        {
            var value = ReadShort(buffer, offset, true);

            // Low range
            if ((value & 0x8000) == 0x8000)
            {
                // The top bit selects the hundredths scale. For example, bytes 0x10, 0x81 become
                // 0x8010 after the high byte drops by one, giving 16 × 0.01 = 0.16. Without the
                // top bit, bytes 0x10, 0x01 give 16 × 0.1 = 1.6.
                return (value & 0x7FFF) * 0.01;
            }

            return value * 0.1;
        }

        protected static string ReadStringPacket(byte[] buffer)
        {
            // Byte 2 holds the string length and the ASCII text starts at byte 3.
            return Encoding.ASCII.GetString(buffer, 3, buffer[2]);
        }

        protected static string ReadString(byte[] buffer, int offset)
        {
            int i = 0;

            // Stops at the first zero byte or at the end of the array, whichever comes first.
            for (; offset + i < buffer.Length && buffer[offset + i] != 0; ++i)
            { }

            return Encoding.ASCII.GetString(buffer, offset, i);
        }

        /// <summary>
        /// Drops the first amount live bytes and shrinks bufferSize to match.
        /// </summary>
        private void ShiftBuffer(int amount)
        {
            ShiftBuffer(this.buffer, amount);
            bufferSize -= amount;
        }

        private static void ShiftBuffer(byte[] buffer, int amount)
        {
            // Moves the whole array, not just the live part. The last amount slots keep stale
            // copies, and an amount beyond the array length moves nothing.
            var count = buffer.Length - amount;
            for (int i = 0; i < count; ++i)
            {
                buffer[i] = buffer[i + amount];
            }
        }

        /// <summary>
        /// Uses the older flag layout from packets 5 and 9. Unlike ReadPhaseAndLockStatus, it
        /// leaves the device state untouched.
        /// </summary>
        private static void ReadOldPhaseAndLockStatus(Device device, byte flags)
        {
            device.IsLockedEmg = SerialPortExtensions.HasBit(flags, 2);
            device.IsChannel2OnStim = SerialPortExtensions.HasBit(flags, 3);
            device.AlternatingSynchronous = SerialPortExtensions.HasBit(flags, 4)
                ? AlternatingSynchronous.Synchronous
                : AlternatingSynchronous.Alternating;
            device.IsLockedStim = SerialPortExtensions.HasBit(flags, 6);
            device.IsLockedStimProg = SerialPortExtensions.HasBit(flags, 7);
        }
    }
}
