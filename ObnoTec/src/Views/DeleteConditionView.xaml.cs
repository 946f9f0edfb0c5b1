/*
 * Code-behind for the window that picks the condition replacing a deleted one.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class DeleteConditionView : Window
    {
        public DeleteConditionView()
        {
            InitializeComponent();
        }
    }
}
