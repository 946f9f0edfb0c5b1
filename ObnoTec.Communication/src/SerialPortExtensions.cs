using System.Linq;
using System.IO.Ports;

namespace ObnoTec.Communication
{
    public static class SerialPortExtensions
    {
        /// <summary>
        /// Keep reading from stream until the count (including offset) is reach.
        /// </summary>
        /// <param name="serialPort"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public static void ReadExactly(this SerialPort serialPort, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = serialPort.Read(buffer, offset, count);
                offset += n;
                count -= n;
            }
        }

        /// <summary>
        /// Keep reading from stream until the count (including offset) is reach.
        /// </summary>
        /// <param name="serialPort"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public static bool TryReadExactly(this SerialPort serialPort, byte[] buffer, int offset, int count)
        {
            if (serialPort.BytesToRead >= count)
            {
                while (count > 0)
                {
                    int n = serialPort.Read(buffer, offset, count);
                    offset += n;
                    count -= n;
                }
                return true;
            }
            return false;
        }

        public static bool HasBit(this byte b, int number)
        {
            return (b & (1 << number)) != 0;
        }

        public static ushort WithBit(this ushort b, int number)
        {
            return (ushort)(b | (1 << number));
        }
    }
}
