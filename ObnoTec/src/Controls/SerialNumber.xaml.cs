/*
 * Edits a serial number as three text boxes whose contents are joined with dashes into the Serial
 * dependency property. A Serial set from outside is shown by splitting it back into the boxes.
 * Typing in any box recomposes Serial, and pasting into the first box puts the whole pasted text
 * into Serial. When Serial changes, it is split at dashes and each box gets at most four
 * characters of its part.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Interaction logic for SerialNumber.xaml
    /// </summary>
    public partial class SerialNumber : UserControl
    {
        public static readonly DependencyProperty SerialProperty = DependencyProperty.Register("Serial", typeof(string), typeof(SerialNumber), new PropertyMetadata(null, SerialChangedCallback));
        public string Serial
        {
            get { return (string)GetValue(SerialProperty); }
            set { SetValue(SerialProperty, value); }
        }

        public SerialNumber()
        {
            InitializeComponent();

            DataObject.AddPastingHandler(field1, new DataObjectPastingEventHandler(OnPaste));
        }

        private void field1_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            Serial = field1.Text + "-" + field2.Text + "-" + field3.Text;
        }

        private void field2_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            Serial = field1.Text + "-" + field2.Text + "-" + field3.Text;
        }

        private void field3_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            Serial = field1.Text + "-" + field2.Text + "-" + field3.Text;
        }

        /// <summary>
        /// Serves as the KeyUp handler for all three boxes and recomposes Serial the same way the
        /// TextChanged handlers do.
        /// </summary>
        private void field1_KeyUp(object sender, KeyEventArgs e)
        {
            Serial = field1.Text + "-" + field2.Text + "-" + field3.Text;
        }

        /// <summary>
        /// Only text data is taken, and empty text leaves Serial as it was. A full value such as
        /// "1234-5678-9012" pasted into the first box is spread across all three boxes by
        /// SerialChanged.
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (e.SourceDataObject.GetDataPresent(DataFormats.Text, true) == false) 
                return;

            // Get Text
            var text = e.SourceDataObject.GetData(DataFormats.Text) as String;
            if (string.IsNullOrEmpty(text))
                return;

            Serial = text;
        }

        /// <summary>
        /// Treats a null Serial as empty text, which clears all three boxes. Each box assignment
        /// raises that box's TextChanged handler, which recomposes Serial, so the final value is
        /// the truncated parts joined by dashes. For example, "ABCDE-12-XY" ends as "ABCD-12-XY",
        /// and any parts after the third are dropped.
        /// </summary>
        private void SerialChanged()
        {
            var serial = (Serial ?? "").Split('-');
            field1.Text = (serial.Length > 0 ?  serial[0].Substring(0, Math.Min(4, serial[0].Length)) : "");
            field2.Text = (serial.Length > 1 ? serial[1].Substring(0, Math.Min(4, serial[1].Length)) : "");
            field3.Text = (serial.Length > 2 ? serial[2].Substring(0, Math.Min(4, serial[2].Length)) : "");
        }

        private static void SerialChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SerialNumber)?.SerialChanged();
        }
    }
}
