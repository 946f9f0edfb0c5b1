/*
 * Turns a DeviceState into the checklist view model that a XAML binding should show. Whenever
 * State changes, the property callback builds a fresh view model for the new state and stores it
 * in ViewModel. Any state without its own case, including NoUsbStick, gets a NoUsbStickViewModel.
 */
using System.Windows;

using ObnoTec.Communication;
using ObnoTec.ViewModels;
using ObnoTec.ViewModels.Checklists;

namespace ObnoTec.Controls
{
    public class ChecklistViewModelSelector : FrameworkElement
    {
        /// <summary>
        /// The default is a single NoUsbStickViewModel created when the property is registered, so
        /// every selector holds that same instance until its State first changes. This matches
        /// State's default of NoUsbStick, and a default value does not raise the callback.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ChecklistViewModel), typeof(ChecklistViewModelSelector),new PropertyMetadata(new NoUsbStickViewModel()));
        public ChecklistViewModel ViewModel
        {
            get { return (ChecklistViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }


        /// <summary>
        /// The property is registered under the name "State", so bindings must use that name. Only
        /// this property has a change callback, so a ViewModel set directly stays in place until
        /// the next change of State.
        /// </summary>
        public static readonly DependencyProperty EmgStimProperty = DependencyProperty.Register("State", typeof(DeviceState), typeof(ChecklistViewModelSelector), new PropertyMetadata(DeviceState.NoUsbStick, PropertyChangedCallback));

        public DeviceState State
        {
            get { return (DeviceState)GetValue(EmgStimProperty); }
            set { SetValue(EmgStimProperty, value); }
        }

        private void OnPropertyChanged()
        {
            ViewModel = CreateViewModel();
        }

        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ChecklistViewModelSelector).OnPropertyChanged();
        }

        /// <summary>
        /// Each call builds a new instance, so a change of state discards the previous view model
        /// and anything it held.
        /// </summary>
        private ChecklistViewModel CreateViewModel()
        {
            switch (State)
            {
                case DeviceState.NotConnected:
                    return new NotConnectedViewModel();

                // STIM
                case DeviceState.EMG:
                    return new EmgViewModel();
                case DeviceState.Stim:
                    return new StimViewModel();
                case DeviceState.Ets:
                    return new EtsViewModel();

                // SETTINGS
                case DeviceState.SessionStatistics:
                    // DataContext is read at the moment State changes. If it is not a
                    // ProtocolViewModel, the constructor receives null.
                    return new SessionStatisticsViewModel(this.DataContext as ProtocolViewModel);
                case DeviceState.ReportStatistics:
                    return new ReportStatisticsViewModel();
                case DeviceState.Settings:
                    return new SettingsViewModel();
                case DeviceState.NoData:
                    return new NoDataViewModel();

                // QUICKCHECK
                case DeviceState.QuickCheck:
                    return new SessionsViewModel();

                // NO DATA
                case DeviceState.NoUsbStick:
                default:
                    return new NoUsbStickViewModel();
            }
        }
    }
}
