/*
 * Levels part in EMG mode: the live EMG level of each channel.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class EmgLevelsView : UserControl
    {
        public EmgLevelsView()
        {
            InitializeComponent();
        }
    }
}
