/*
 * Levels part in stimulation mode on a four-channel device: the current of each channel.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class StimLevels4View : UserControl
    {
        public StimLevels4View()
        {
            InitializeComponent();
        }
    }
}
