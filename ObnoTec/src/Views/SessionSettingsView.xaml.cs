/*
 * Code-behind for the session settings screen (times, trials, thresholds with each channel's live
 * level); Animate runs the bar of the 4 s automatic threshold.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ObnoTec.Views
{
    public partial class SessionSettingsView : UserControl
    {
        public SessionSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called by the view model when the automatic threshold starts: fills the bar over the
        /// 4 seconds in which the levels are collected.
        /// </summary>
        public void Animate()
        {
            autoProgress.BeginAnimation(ProgressBar.ValueProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(4)));
        }
    }
}
