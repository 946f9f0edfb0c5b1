/*
 * Frames and checks two kinds of serial packet. The first kind is 12 bytes: a zero byte, a command
 * byte, data, and at byte 11 the 8-bit sum of bytes 1 to 10. The second kind starts with 0xF8,
 * then a size byte and a nonzero id byte, then data, then a 16-bit check value stored low byte
 * first. CreatePacket2 builds that second kind, CheckParity2 accepts one only when it is complete,
 * and IsStartOfPacket2 spots one that is still arriving.
 */
namespace ObnoTec.Communication;

using System;

public static class ProtocolHelper {
    /// <summary>
    /// Adds bytes offset+1 through offset+10; byte arithmetic wraps, so 0x80 plus 0x90 gives 0x10.
    /// </summary>
    public static byte GetParity(byte[] buffer, int offset) {
        byte parity = 0;
        for (int i = 1; i < 11; i++) {
            parity += buffer[offset + i];
        }
        return parity;
    }

    public static ushort GetParity2(byte[] buffer, int offset, int count) {
        ushort parity = 0;
        for (int i = 0; i < count; i++) {
            // Bytewise CRC-16 with polynomial 0x1021 and start value 0, computed without a table;
            // a count of 0 returns 0.
            ushort data2 = (ushort)((parity >> 8 ^ buffer[offset + i]) & 0xFF);
            data2 ^= (ushort)(data2 >> 4);
            parity = (ushort)((parity << 8) ^ (data2 << 12) ^ (data2 << 5) ^ data2);
        }
        return parity;
    }

    public static bool CheckParity(byte[] buffer, int offset) {
        if (buffer[offset] != 0) {
            return false;
        }
        var command = buffer[offset + 1];
        // Accepts commands 1 to 0x2D, plus 0x62 and 0x63.
        if (command == 0 || (command > 0x2D && command != 0x63 && command != 0x62)) {
            return false;
        }
        return GetParity(buffer, offset) == buffer[offset + 11];
    }

    public static bool CheckParity2(byte[] buffer, int offset, int length) {
        if (length < 4) {
            return false;
        }
        if (buffer[offset] != 0xF8) {
            return false;
        }
        byte size = buffer[offset + 1];
        if (size == 0 || (size + 4) > length) {
            return false;
        }
        if (buffer[offset + 2] == 0) {
            return false;
        }
        // The check value covers size bytes starting at the id byte and sits right after them, low
        // byte first.
        int value = buffer[offset + size + 2] | (buffer[offset + size + 3] << 8);
        return GetParity2(buffer, offset + 2, size) == value;
    }

    public static bool IsStartOfPacket2(byte[] buffer, int offset, int length) {
        if (length < 4) {
            return false;
        }
        if (buffer[offset] != 0xF8) {
            return false;
        }
        byte size = buffer[offset + 1];
        if (size == 0) {
            return false;
        }
        if (buffer[offset + 2] == 0) {
            return false;
        }
        // True only when the header looks valid but the frame is not yet whole: size 12 needs 16
        // bytes, so 10 received gives true.
        return (size + 4) > length;
    }

    public static bool CanBeStartOfPacket(byte[] buffer, int index, int size) {
        // When index is the last received byte the next one is unknown, so a 0 or 0xF8 there is
        // still kept as a possible start.
        return (buffer[index] == 0 || buffer[index] == 0xF8) && (index == size - 1 || buffer[index + 1] > 0);
    }

    public static byte[] CreatePacket2(byte id, byte[] data, ref int size) {
        // size is the data byte count on entry and the whole frame length on return; data is
        // zero-padded to at least 11 bytes, so 5 data bytes give length 12 and a 16-byte frame.
        int length = Math.Max(12, size + 1);
        var buffer = new byte[length + 4];
        buffer[0] = 0xF8;
        buffer[1] = (byte)length;
        buffer[2] = id;
        for (int i = 0; i < size; i++) {
            buffer[i + 3] = data[i];
        }
        for (int i = size; i < length; i++) {
            buffer[i + 3] = 0;
        }
        var parity = GetParity2(buffer, 2, length);
        buffer[length + 2] = (byte)(parity & 0xFF);
        buffer[length + 3] = (byte)((parity >> 8) & 0xFF);
        size = length + 4;
        return buffer;
    }
}
