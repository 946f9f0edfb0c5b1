/*
 * Picks the level panel view model from three bound inputs: whether the device is connected,
 * whether it is in EMG or stimulation mode, and whether it has four channels. A change to any of
 * the three reruns OnPropertyChanged, which either replaces ViewModel with a new instance or
 * clears it to null.
 */
using System.Windows;

using ObnoTec.Communication;
using ObnoTec.ViewModels.Checklists;

namespace ObnoTec.Controls
{
    public class LevelsViewModelSelector : FrameworkElement
    {
        /// <summary>
        /// Stays null until one of the three inputs changes, because default values do not raise
        /// the callback. With the defaults, IsConnected is false, so OnPropertyChanged would give
        /// null anyway.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(LevelsViewModel), typeof(LevelsViewModelSelector), new PropertyMetadata(null));
        public LevelsViewModel ViewModel
        {
            get { return (LevelsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public static readonly DependencyProperty EmgStimProperty = DependencyProperty.Register("EmgStim", typeof(EmgStim), typeof(LevelsViewModelSelector), new PropertyMetadata(EmgStim.Emg, PropertyChangedCallback));
        public EmgStim EmgStim
        {
            get { return (EmgStim)GetValue(EmgStimProperty); }
            set { SetValue(EmgStimProperty, value); }
        }

        public static readonly DependencyProperty HasFourChannelsProperty = DependencyProperty.Register("HasFourChannels", typeof(bool), typeof(LevelsViewModelSelector), new PropertyMetadata(false, PropertyChangedCallback));
        public bool HasFourChannels
        {
            get { return (bool)GetValue(HasFourChannelsProperty); }
            set { SetValue(HasFourChannelsProperty, value); }
        }

        public static readonly DependencyProperty IsConnectedProperty = DependencyProperty.Register("IsConnected", typeof(bool), typeof(LevelsViewModelSelector), new PropertyMetadata(false, PropertyChangedCallback));
        public bool IsConnected
        {
            get { return (bool)GetValue(IsConnectedProperty); }
            set { SetValue(IsConnectedProperty, value); }
        }

        /// <summary>
        /// Checks the inputs in a fixed order. Disconnected always gives null; next, EMG mode gives
        /// EmgLevelsViewModel whatever the channel count; only in stimulation mode does
        /// HasFourChannels choose between the two stimulation panels. For example, connected, not
        /// EMG and four channels gives StimLevels4ViewModel.
        /// </summary>
        private void OnPropertyChanged()
        {
            if(!IsConnected)
            {
                ViewModel = null;
                return;
            }

            if(EmgStim == EmgStim.Emg)
                ViewModel = new EmgLevelsViewModel();
            else if(HasFourChannels)
                ViewModel = new StimLevels4ViewModel();
            else
                ViewModel = new StimLevelsViewModel();
        }

        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as LevelsViewModelSelector).OnPropertyChanged();
        }
    }
}
