/*
 * Checklist page while the device shows its settings: the view model fills paramsGrid with the
 * settings of the current phase and marks the one being changed; this view asks it to again
 * whenever the device changes phase or setting.
 */
using System.ComponentModel;
using System.Windows;
using ObnoTec.Communication;
using ObnoTec.ViewModels.Checklists;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
            Loaded += (s, e) => { device = App.DeviceManager.Device; device.PropertyChanged += Device_PropertyChanged; Refresh(true); };
            Unloaded += (s, e) => device.PropertyChanged -= Device_PropertyChanged;
        }

        private Device device;

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Device.SettingsPhaseType) || e.PropertyName == nameof(Device.IsCustomMode))
            {
                Dispatcher.BeginInvoke(new System.Action(() => Refresh(true)));
            }
            else if (e.PropertyName == nameof(Device.Setting))
            {
                Dispatcher.BeginInvoke(new System.Action(() => Refresh(false)));
            }
        }

        private void Refresh(bool rebuild)
        {
            var model = DataContext as SettingsViewModel;
            if (rebuild)
            {
                model?.UpdateParamsList();
            }
            model?.UpdateSelectedSetting();
        }
    }
}
