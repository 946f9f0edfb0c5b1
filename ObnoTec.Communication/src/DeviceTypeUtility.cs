/*
 * Turns device identities into facts the app uses: display names, the DeviceType behind a text id,
 * channel counts and membership of the pro generation. CheckDeviceType guesses a Device's type
 * from a raw packet, reading the command from offset + 1 and a device-id nibble from the high four
 * bits of offset + 2. It writes Device.Type, which in turn updates the device's Name and channel
 * properties. It stops at once when the type was read from the device; otherwise it walks status,
 * pro and older-device branches in a fixed order, using Device.DeviceTypeCounter to delay a
 * fallback guess.
 */
namespace ObnoTec.Communication;

using System.Collections.Generic;

public static class DeviceTypeUtility {
    /// <summary>
    /// Types without a line here fall back to their enum name, so MyoPlus gives "MyoPlus". Some
    /// pairs share a name: MyoPlus1Pro and MyoPlusProSM both give "MyoPlus Pro".
    /// </summary>
    public static string GetDeviceName(DeviceType type) {
        if (type == DeviceType.Ets) return "ETS";
        if (type == DeviceType.SimplexLegacy) return "Simplex (old)";
        if (type == DeviceType.Simplex) return "Simplex";
        if (type == DeviceType.EmgCoach) return "Garritia EMG Coach";
        if (type == DeviceType.Peritone) return "LANMETRA Peritone";
        if (type == DeviceType.MyoPlus1Pro) return "MyoPlus Pro";
        if (type == DeviceType.MyoPlus2Pro) return "MyoPlus2 Pro";
        if (type == DeviceType.MyoPlus4Pro) return "MyoPlus4 Pro";
        if (type == DeviceType.MyoPlusProSM) return "MyoPlus Pro";
        if (type == DeviceType.MyoPlusPro2SM) return "MyoPlus2 Pro";
        if (type == DeviceType.MyoPlusPro4SM) return "MyoPlus4 Pro";
        if (type == DeviceType.IntelectETS1) return "Valnero ETS 1";
        if (type == DeviceType.IntelectETS2) return "Valnero ETS 2";
        if (type == DeviceType.IntelectETS4) return "Valnero ETS 4";
        if (type == DeviceType.Dnv4Pro) return "DeNovo4 Pro";
        if (type == DeviceType.SimplexPro) return "Simplex Pro";
        if (type == DeviceType.EmgCoachPro) return "Garritia EMG Coach Pro";
        if (type == DeviceType.PeritonePro) return "LANMETRA Peritone Pro";
        return type.ToString();
    }

    /// <summary>
    /// Matches are exact and case-sensitive. Null or any other text gives Unknown, and two
    /// different ids both give MyoPlus4Sports.
    /// </summary>
    public static DeviceType DeviceIdToType(string id) {
        if (id == "pel120p") return DeviceType.MyoPlusProSM;
        if (id == "pel220p") return DeviceType.MyoPlusPro2SM;
        if (id == "pel420p") return DeviceType.MyoPlusPro4SM;
        if (id == "myo120p") return DeviceType.MyoPlus1Pro;
        if (id == "myo120") return DeviceType.MyoPlus;
        if (id == "myo220p") return DeviceType.MyoPlus2Pro;
        if (id == "myo220") return DeviceType.MyoPlus2;
        if (id == "myo420p") return DeviceType.MyoPlus4Pro;
        if (id == "myo420") return DeviceType.MyoPlus4;
        if (id == "ctt120p") return DeviceType.IntelectETS1;
        if (id == "ctt220p") return DeviceType.IntelectETS2;
        if (id == "ctt420p") return DeviceType.IntelectETS4;
        if (id == "vsm") return DeviceType.MyoPlus4Sports;
        if (id == "vsm420p") return DeviceType.MyoPlus4Sports;
        if (id == "ecs323p") return DeviceType.Lanmetra;
        if (id == "oph120p") return DeviceType.Garritia;
        if (id == "ess102") return DeviceType.Simplex;
        if (id == "oph102") return DeviceType.EmgCoach;
        if (id == "nen102") return DeviceType.Peritone;
        if (id == "ess102p") return DeviceType.SimplexPro;
        if (id == "oph102p") return DeviceType.EmgCoachPro;
        if (id == "nen102p") return DeviceType.PeritonePro;
        if (id == "dnv420p") return DeviceType.Dnv4Pro;
        return DeviceType.Unknown;
    }

    public static int GetChannelCount(DeviceType type) {
        switch (type) {
            case DeviceType.SimplexLegacy:
            case DeviceType.Mini:
            case DeviceType.MyoPlus:
            case DeviceType.MyoPlus1Pro:
            case DeviceType.MyoPlusProSM:
            case DeviceType.IntelectETS1:
            case DeviceType.Lanmetra:
            case DeviceType.Simplex:
            case DeviceType.Garritia:
            case DeviceType.EmgCoach:
            case DeviceType.Peritone:
                return 1;
            case DeviceType.SimplexPro:
            case DeviceType.EmgCoachPro:
            case DeviceType.PeritonePro:
                return 2;
            case DeviceType.MyoPlus4:
            case DeviceType.Dniv:
            case DeviceType.MyoPlus4Pro:
            case DeviceType.SportPro:
            case DeviceType.IntelectETS4:
            case DeviceType.MyoPlus4Sports:
            case DeviceType.MyoPlusPro4SM:
            case DeviceType.Dnv4Pro:
                return 4;
            default:
                // Unknown and every type not listed, MyoPlus2Pro and MyoPlusPro2SM among them,
                // count as two channels.
                return 2;
        }
    }

    // The device generation that can report its type (packet 0x62) and sends the Pro packet set.
    private static readonly HashSet<DeviceType> proGeneration = new HashSet<DeviceType> {
        DeviceType.MyoPlus1Pro, DeviceType.MyoPlus2Pro, DeviceType.MyoPlus4Pro, DeviceType.MyoPlusProSM,
        DeviceType.MyoPlusPro2SM, DeviceType.MyoPlusPro4SM, DeviceType.IntelectETS1, DeviceType.IntelectETS2,
        DeviceType.IntelectETS4, DeviceType.Dnv4Pro, DeviceType.Simplex, DeviceType.SimplexPro, DeviceType.EmgCoach,
        DeviceType.EmgCoachPro, DeviceType.Peritone, DeviceType.PeritonePro, DeviceType.MyoPlus4Sports,
        DeviceType.SportPro, DeviceType.EtsPro, DeviceType.Lanmetra, DeviceType.Garritia, DeviceType.MyoTrac,
        DeviceType.MyoWalk,
    };

    public static bool IsProGeneration(DeviceType type) {
        return proGeneration.Contains(type);
    }

    public static bool ShouldRequestId(DeviceType type) {
        // The pro generation minus MyoTrac and MyoWalk.
        return IsProGeneration(type) && type != DeviceType.MyoTrac && type != DeviceType.MyoWalk;
    }

    /// <summary>
    /// Needs bytes up to offset + 9 for command 0x27 and up to offset + 8 for commands 0x02 and
    /// 0x12.
    /// </summary>
    public static void CheckDeviceType(Device device, byte[] buffer, int offset) {
        var command = buffer[offset + 1];
        // Example: 0xA3 at offset + 2 gives nibble 10.
        var deviceIdBit = (buffer[offset + 2] & 0xF0) >> 4;
        if (device.DeviceTypeFromPacket)
            return; // device type determined from 'ReadDeviceType'
        // A device typed Ets that sends nibble 10 keeps the Ets type here.
        if (device.Type == DeviceType.Ets && deviceIdBit == 10)
            return;  // Simplex has type ETS until device type packet is read
        if (command >= 0xE && command <= 0x1A) {
            // Status packet
            if (command == 0x12 && buffer[offset + 6] == 0x00 && buffer[offset + 7] == 0x00 && buffer[offset + 8] == 0x00) {
                // Command 0x12 with bytes 6 to 8 all zero marks the legacy Simplex.
                device.Type = DeviceType.SimplexLegacy;
            }
            else if (device.Type != DeviceType.SimplexLegacy) {
                // Any other status packet gives Ets, unless the legacy type is already set; that
                // type is sticky and stays.
                device.Type = DeviceType.Ets;
            }
        }
        else if (!IsProGeneration(device.Type) && command >= 0x28 && command <= 0x2D) {
            // Show MyoPlus2 Pro when ReadDeviceType is not supported
            device.Type = DeviceType.MyoPlus2Pro;
        }
        else if (!IsProGeneration(device.Type) || command < 0x1D || command > 0x27) {
            // Reached for a non-pro type with any command outside 0x0E–0x1A and 0x28–0x2D, or for
            // a pro type with a command outside 0x1D–0x27. The test passes for nibbles 0 to 3, or,
            // on the pro path only, for commands 0x28–0x2D.
            if ((deviceIdBit & 12) == 0 || (command >= 0x28 && command <= 0x2D)) {
                if (command == 0x02) {
                    // Commands 0x02, 0x08, 0x27 and 0x2b each carry the type code in a different
                    // byte, which ReadProDeviceType decodes.
                    device.Type = ReadProDeviceType(buffer[offset + 8]);
                }
                else if (command == 0x08) {
                    device.Type = ReadProDeviceType(buffer[offset + 4]);
                }
                else if (command == 0x27) {
                    device.Type = ReadProDeviceType(buffer[offset + 9]);
                }
                else if (command == 0x2b) {
                    device.Type = ReadProDeviceType(buffer[offset + 7]);
                }
                else if (!IsProGeneration(device.Type)) {
                    // Show MyoPlus2 Pro when ReadDeviceType is not supported and not enough data received
                    if (device.DeviceTypeCounter <= 0) {
                        // Example: with DeviceTypeCounter at 3, three such packets count it down
                        // to 0 and the fourth sets MyoPlus2Pro. Pro types skip this branch and
                        // keep their type.
                        device.Type = DeviceType.MyoPlus2Pro;
                    }
                    else {
                        device.DeviceTypeCounter--;
                    }
                }
            }
            else if (command < 0x28) {
                // The nibble is 4 or more here. A byte of 0xC9 gives SineBravo and 0xCA to 0xCC
                // give DuoBravo, though a later line below may still overwrite this.
                if (command == 0x1e && buffer[offset + 7] >= 0xc9 && buffer[offset + 7] <= 0xcc) {
                    device.Type = (buffer[offset + 7] == 0xc9 ? DeviceType.SineBravo : DeviceType.DuoBravo);
                }
                if (deviceIdBit == 8 || deviceIdBit == 9) {
                    // 0xFF00 is used before April 2009
                    if (command <= 0x07 && ReadShort(buffer, offset + 5, true) == 0xFF00) {
                        device.Type = DeviceType.SimplexLegacy;
                    }
                }
                if (deviceIdBit == 5) {
                    device.Type = ReadBravoDeviceType(device.Type, buffer, offset);
                }
                else if (deviceIdBit != 13 || command < 30 || command > 39 || (device.Type != DeviceType.SineBravo && device.Type != DeviceType.DuoBravo)) {
                    // This must come after the legacy check, because for nibbles 8 and 9
                    // DeviceIdToDeviceType keeps SimplexLegacy only if it is already set. It is
                    // skipped when nibble 13 arrives with a command from 30 to 39 on a Bravo type,
                    // so the Bravo guess survives.
                    device.Type = DeviceIdToDeviceType(device.Type, deviceIdBit);
                }
            }
        }
    }

    /// <summary>
    /// Only nibbles 4 and 6 to 15 reach this method; 4 and 7 have no case and keep the current
    /// type.
    /// </summary>
    private static DeviceType DeviceIdToDeviceType(DeviceType current, int deviceId) {
        switch (deviceId) {
            case 6:
                return DeviceType.Dniv;
            case 13:
                return DeviceType.MyoPlus2;
            case 14:
                return DeviceType.MyoPlus4;
            case 15:
                return DeviceType.Dnii;
            case 10:
                return DeviceType.MyoPlus;
            case 11:
            case 12:
                return DeviceType.Mini;
            case 8:
            case 9:
                if (current != DeviceType.SimplexLegacy) {
                    return DeviceType.Ets;
                }
                return DeviceType.SimplexLegacy;
            default:
                return current;
        }
    }

    private static DeviceType ReadProDeviceType(byte value) {
        // Only the high four bits are used, so 0x6F gives 6 and MyoPlus4Pro; values 14 and 15 fall
        // through to MyoPlus2Pro.
        switch (((value & 0xF0) >> 4)) {
            case 0: return DeviceType.EtsPro;
            case 1: return DeviceType.SportPro;
            case 2: return DeviceType.MyoPlus1Pro;
            case 3: return DeviceType.MyoPlusProSM;
            case 4: return DeviceType.Lanmetra;
            case 5: return DeviceType.MyoPlus2Pro;
            case 6: return DeviceType.MyoPlus4Pro;
            case 7: return DeviceType.Simplex;
            case 8: return DeviceType.Garritia;
            case 9: return DeviceType.MyoPlus4Sports;
            case 10: return DeviceType.MyoPlusPro2SM;
            case 11: return DeviceType.MyoPlusPro4SM;
            case 12: return DeviceType.Dnv4Pro;
            case 13: return DeviceType.SimplexPro;
            default: return DeviceType.MyoPlus2Pro;
        }
    }

    private static DeviceType ReadBravoDeviceType(DeviceType current, byte[] buffer, int offset) {
        var command = buffer[offset + 1];
        int deviceId = 0;
        // Other commands leave deviceId at 0, which matches neither range below.
        if (command == 0x05) {
            // From device to PC
            deviceId = buffer[offset + 8];
        }
        else if (command == 0x09) {
            // From PC to device
            deviceId = buffer[offset + 4];
        }
        else if (command == 0x27) {
            deviceId = buffer[offset + 7];
        }
        if (deviceId == 0xC9) {
            return DeviceType.SineBravo;
        }
        if (deviceId >= 0xCA && deviceId <= 0xCC) {
            return DeviceType.DuoBravo;
        }
        // An unmatched id keeps an existing Bravo type; otherwise it defaults to DuoBravo.
        if (current == DeviceType.SineBravo || current == DeviceType.DuoBravo) {
            return current;
        }
        return DeviceType.DuoBravo;
    }

    private static ushort ReadShort(byte[] buffer, int offset, bool plusOne) {
        var lsb = buffer[offset];
        // Little-endian: the first byte is low and the second high, minus one when plusOne is set,
        // so bytes 0x34 and 0x13 with plusOne give 0x1234.
        var msb = buffer[offset + 1] - (plusOne ? 0x1 : 0x0);
        return (ushort)(lsb | (msb << 8));
    }
}
