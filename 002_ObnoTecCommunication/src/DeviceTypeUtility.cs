namespace ObnoTec.Communication;

public static class DeviceTypeUtility {
    public static string GetDeviceName(DeviceType type) {
        if (type == DeviceType.ETS) return "ETS";
        if (type == DeviceType.PELVIC_OLD) return "Simplex (old)";
        if (type == DeviceType.SIMPLEX) return "Simplex";
        if (type == DeviceType.GARRITIA_COACH) return "Garritia EMG Coach";
        if (type == DeviceType.PERITONE) return "LANMETRA Peritone";
        if (type == DeviceType.MYOPLUS_PRO) return "MyoPlus Pro";
        if (type == DeviceType.MYOPLUS2_PRO) return "MyoPlus2 Pro";
        if (type == DeviceType.MYOPLUS4_PRO) return "MyoPlus4 Pro";
        if (type == DeviceType.PELVIC_I_PRO) return "MyoPlus Pro";
        if (type == DeviceType.PELVIC_II_PRO) return "MyoPlus2 Pro";
        if (type == DeviceType.PELVIC_IV_PRO) return "MyoPlus4 Pro";
        if (type == DeviceType.VALNERO_1) return "Valnero ETS 1";
        if (type == DeviceType.VALNERO_2) return "Valnero ETS 2";
        if (type == DeviceType.VALNERO_4) return "Valnero ETS 4";
        if (type == DeviceType.DENOVO_PRO) return "DeNovo4 Pro";
        if (type == DeviceType.SIMPLEX_PRO) return "Simplex Pro";
        if (type == DeviceType.GARRITIA_COACH_PRO) return "Garritia EMG Coach Pro";
        if (type == DeviceType.PERITONE_PRO) return "LANMETRA Peritone Pro";
        return type.ToString();
    }

    public static DeviceType DeviceIdToType(string id) {
        if (id == "pel120p") return DeviceType.PELVIC_I_PRO;
        if (id == "pel220p") return DeviceType.PELVIC_II_PRO;
        if (id == "pel420p") return DeviceType.PELVIC_IV_PRO;
        if (id == "myo120p") return DeviceType.MYOPLUS_PRO;
        if (id == "myo120") return DeviceType.MYOPLUS;
        if (id == "myo220p") return DeviceType.MYOPLUS2_PRO;
        if (id == "myo220") return DeviceType.MYOPLUS2;
        if (id == "myo420p") return DeviceType.MYOPLUS4_PRO;
        if (id == "myo420") return DeviceType.MYOPLUS4;
        if (id == "ctt120p") return DeviceType.VALNERO_1;
        if (id == "ctt220p") return DeviceType.VALNERO_2;
        if (id == "ctt420p") return DeviceType.VALNERO_4;
        if (id == "vsm") return DeviceType.SPORT;
        if (id == "vsm420p") return DeviceType.SPORT;
        if (id == "ecs323p") return DeviceType.LANMETRA;
        if (id == "oph120p") return DeviceType.GARRITIA;
        if (id == "ess102") return DeviceType.SIMPLEX;
        if (id == "oph102") return DeviceType.GARRITIA_COACH;
        if (id == "nen102") return DeviceType.PERITONE;
        if (id == "ess102p") return DeviceType.SIMPLEX_PRO;
        if (id == "oph102p") return DeviceType.GARRITIA_COACH_PRO;
        if (id == "nen102p") return DeviceType.PERITONE_PRO;
        if (id == "dnv420p") return DeviceType.DENOVO_PRO;
        return DeviceType.NA;
    }

    public static int GetChannelCount(DeviceType type) {
        switch (type) {
            case DeviceType.PELVIC_OLD:
            case DeviceType.MINI:
            case DeviceType.MYOPLUS:
            case DeviceType.MYOPLUS_PRO:
            case DeviceType.PELVIC_I_PRO:
            case DeviceType.LANMETRA:
            case DeviceType.SIMPLEX:
            case DeviceType.GARRITIA:
            case DeviceType.GARRITIA_COACH:
            case DeviceType.PERITONE:
                return 1;
            case DeviceType.SIMPLEX_PRO:
            case DeviceType.GARRITIA_COACH_PRO:
            case DeviceType.PERITONE_PRO:
                return 2;
            case DeviceType.MYOPLUS4:
            case DeviceType.DNIV:
            case DeviceType.MYOPLUS4_PRO:
            case DeviceType.SPORT_PRO:
            case DeviceType.VALNERO_4:
            case DeviceType.SPORT:
            case DeviceType.PELVIC_IV_PRO:
            case DeviceType.DENOVO_PRO:
                return 4;
            default:
                return 2;
        }
    }

    public static bool ShouldRequestId(DeviceType type) {
        return type >= DeviceType.MYOPLUS_PRO && type != DeviceType.MYOTRAC && type != DeviceType.MYO_WALK;
    }

    public static void CheckDeviceType(Device device, byte[] buffer, int offset) {
        var command = buffer[offset + 1];
        var deviceIdBit = (buffer[offset + 2] & 0xF0) >> 4;
        if (device.DeviceTypeFromPacket)
            return; // device type determined from 'ReadDeviceType'
        if (device.Type == DeviceType.ETS && deviceIdBit == 10)
            return;  // Simplex has type ETS until device type packet is read
        if (command >= 0xE && command <= 0x1A) {
            // Status packet
            if (command == 0x12 && buffer[offset + 6] == 0x00 && buffer[offset + 7] == 0x00 && buffer[offset + 8] == 0x00) {
                device.Type = DeviceType.PELVIC_OLD;
            }
            else if (device.Type != DeviceType.PELVIC_OLD) {
                device.Type = DeviceType.ETS;
            }
        }
        else if (device.Type < DeviceType.MYOPLUS_PRO && command >= 0x28 && command <= 0x2D) {
            // Show MyoPlus2 Pro when ReadDeviceType is not supported
            device.Type = DeviceType.MYOPLUS2_PRO;
        }
        else if (device.Type < DeviceType.MYOPLUS_PRO || command < 0x1D || command > 0x27) {
            if ((deviceIdBit & 12) == 0 || (command >= 0x28 && command <= 0x2D)) {
                if (command == 0x02) {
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
                else if (device.Type < DeviceType.MYOPLUS_PRO) {
                    // Show MyoPlus2 Pro when ReadDeviceType is not supported and not enough data received
                    if (device.DeviceTypeCounter <= 0) {
                        device.Type = DeviceType.MYOPLUS2_PRO;
                    }
                    else {
                        device.DeviceTypeCounter--;
                    }
                }
            }
            else if (command < 0x28) {
                if (command == 0x1e && buffer[offset + 7] >= 0xc9 && buffer[offset + 7] <= 0xcc) {
                    device.Type = (buffer[offset + 7] == 0xc9 ? DeviceType.BRAVO_I : DeviceType.BRAVO_II);
                }
                if (deviceIdBit == 8 || deviceIdBit == 9) {
                    // 0xFF00 is used before April 2009
                    if (command <= 0x07 && ReadShort(buffer, offset + 5, true) == 0xFF00) {
                        device.Type = DeviceType.PELVIC_OLD;
                    }
                }
                if (deviceIdBit == 5) {
                    device.Type = ReadBravoDeviceType(device.Type, buffer, offset);
                }
                else if (deviceIdBit != 13 || command < 30 || command > 39 || (device.Type != DeviceType.BRAVO_I && device.Type != DeviceType.BRAVO_II)) {
                    device.Type = DeviceIdToDeviceType(device.Type, deviceIdBit);
                }
            }
        }
    }

    private static DeviceType DeviceIdToDeviceType(DeviceType current, int deviceId) {
        switch (deviceId) {
            case 6:
                return DeviceType.DNIV;
            case 13:
                return DeviceType.MYOPLUS2;
            case 14:
                return DeviceType.MYOPLUS4;
            case 15:
                return DeviceType.DNII;
            case 10:
                return DeviceType.MYOPLUS;
            case 11:
            case 12:
                return DeviceType.MINI;
            case 8:
            case 9:
                if (current != DeviceType.PELVIC_OLD) {
                    return DeviceType.ETS;
                }
                return DeviceType.PELVIC_OLD;
            default:
                return current;
        }
    }

    private static DeviceType ReadProDeviceType(byte value) {
        switch (((value & 0xF0) >> 4)) {
            case 0: return DeviceType.ETS_PRO;
            case 1: return DeviceType.SPORT_PRO;
            case 2: return DeviceType.MYOPLUS_PRO;
            case 3: return DeviceType.PELVIC_I_PRO;
            case 4: return DeviceType.LANMETRA;
            case 5: return DeviceType.MYOPLUS2_PRO;
            case 6: return DeviceType.MYOPLUS4_PRO;
            case 7: return DeviceType.SIMPLEX;
            case 8: return DeviceType.GARRITIA;
            case 9: return DeviceType.SPORT;
            case 10: return DeviceType.PELVIC_II_PRO;
            case 11: return DeviceType.PELVIC_IV_PRO;
            case 12: return DeviceType.DENOVO_PRO;
            case 13: return DeviceType.SIMPLEX_PRO;
            default: return DeviceType.MYOPLUS2_PRO;
        }
    }

    private static DeviceType ReadBravoDeviceType(DeviceType current, byte[] buffer, int offset) {
        var command = buffer[offset + 1];
        int deviceId = 0;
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
            return DeviceType.BRAVO_I;
        }
        if (deviceId >= 0xCA && deviceId <= 0xCC) {
            return DeviceType.BRAVO_II;
        }
        if (current == DeviceType.BRAVO_I || current == DeviceType.BRAVO_II) {
            return current;
        }
        return DeviceType.BRAVO_II;
    }

    private static ushort ReadShort(byte[] buffer, int offset, bool plusOne) {
        var lsb = buffer[offset];
        var msb = buffer[offset + 1] - (plusOne ? 0x1 : 0x0);
        return (ushort)(lsb | (msb << 8));
    }
}
