/*
 * Formats one raw device packet as a single display line: every byte in the chosen number base,
 * then a translated parity verdict, then a text fragment for some packet types. Changing
 * DisplayBase also notifies Display, so bound rows re-render in place.
 */
using ObnoTec.Framework;
using ObnoTec.Localization;
using System;
using System.Linq;
using System.Text;

namespace ObnoTec.ViewModels
{
    public class PacketViewModel : NotifyPropertyChanged
    {
        private NumberDisplayBase _displayBase;

        public NumberDisplayBase DisplayBase { get { return _displayBase; } set { if (_displayBase != value) { _displayBase = value; NotifyChange(() => DisplayBase); NotifyChange(() => Display); } } }
        public bool IsParityOk { get; set; }
        public byte[] Data { get; set; }
        public bool Gray { get; set; }
        public string Display
        {
            get
            {
                // Padding width per base: binary needs 8 digits and hexadecimal 2, while any other
                // base uses 3; byte 10 gives "00001010" in binary and "0a" in hex.
                var length = 3;
                if (DisplayBase == NumberDisplayBase.Binary)
                    length = 8;
                else if (DisplayBase == NumberDisplayBase.Hexadecimal)
                    length = 2;
                var bytesAsString = Data.Select(b => Convert.ToString(b, (int)DisplayBase).PadLeft(length, '0'));

                var str = string.Join(" ", bytesAsString);
                var parity = Translate.String(IsParityOk ? "ParityOK" : "ParityBad");

                // When the second byte is 0x63 or 0x62, bytes 2 through 10 are read as ASCII with
                // line breaks turned into spaces; this needs Data to hold at least 11 bytes, and
                // every read of Display needs at least 2.
                var text = (Data[1] == 0x63 || Data[1] == 0x62) ? Encoding.ASCII.GetString(Data, 2, 9).Replace('\n', ' ').Replace('\r', ' ') : "";

                return string.Format("{0} - {1} {2}", str, parity, text);
            }
        }
    }
}
