/*
 * Dialog that collects a serial number and enables OK once the text has any character that is not
 * whitespace.
 */
using ObnoTec.Framework;
using System;
using System.Linq.Expressions;

namespace ObnoTec.ViewModels
{
    public class EnterSerialViewModel : WindowViewModel<string>
    {
        private string _serial;
        public string Serial
        {
            get { return _serial; }
            set
            {
                if (_serial != value)
                {
                    _serial = value;
                    NotifyChange(() => Serial);
                    NotifyChange(() => CanOK);
                }
            }
        }

        public bool CanOK { get { return !string.IsNullOrWhiteSpace(Serial); } }

        public void OK()
        {
            // The result is trimmed, so " AB12 " closes the dialog with "AB12".
            Close(Serial?.Trim());
        }
    }
}
