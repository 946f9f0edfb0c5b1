/*
 * Levels part in stimulation mode: the current of the two stimulation channels.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class StimLevelsView : UserControl
    {
        public StimLevelsView()
        {
            InitializeComponent();
        }
    }
}
