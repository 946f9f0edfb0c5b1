/*
 * Supplies the view models behind the device setup checklist pages, each reaching the shared
 * device manager through App.DeviceManager. Most pages need no logic of their own.
 * SettingsViewModel builds a two-column grid of setting names and live values for the current
 * phase, then highlights the row of the setting currently selected on the device. Other pages pass
 * save actions on to download windows or to the owning protocol view model.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;

using ObnoTec;
using ObnoTec.Communication;
using ObnoTec.Communication.Protocols;
using ObnoTec.Framework;
using ObnoTec.Models.Sessions;

using ObnoTec.Views.Checklists;


namespace ObnoTec.ViewModels.Checklists
{
    public abstract class ChecklistViewModel : ViewModel
    {
        public DeviceManager Manager => App.DeviceManager;
    }

    public class NoUsbStickViewModel : ChecklistViewModel
    {
        public string ImagePath => FrameworkApplication.IsRalveTro ? "/Images/ConnectBluetooth.jpg" : "/Images/ConnectUSB.jpg";
        /// <summary>
        /// Shown only when USB serial devices are enabled and no USB stick is present; otherwise
        /// collapsed.
        /// </summary>
        public Visibility NoUsbStickVisibility =>
            !Manager.UsbSerialDevicesEnabled ? Visibility.Collapsed :
            Manager.HasUsbStick ? Visibility.Collapsed :
            Visibility.Visible;
    }

    public class NotConnectedViewModel : ChecklistViewModel
    {
    }

    public class NoDataViewModel : ChecklistViewModel
    {
    }

    public class EmgViewModel : ChecklistViewModel
    {
    }

    public class EtsViewModel : ChecklistViewModel
    {
    }

    public class StimViewModel : ChecklistViewModel
    {
    }

    public class SettingsViewModel : ChecklistViewModel
    {
        /// <summary>
        /// Picks the setting list for the device's current settings phase, or null if the phase has
        /// no entry; outside custom mode, the EMG-stim and ETS-stim phases share the
        /// ProtocolV4.EmgEtsPhase list instead of their own.
        /// </summary>
        private SettingType[] GetSettings()
        {
            if (ProtocolV4.PhaseTypeToSettings.ContainsKey(Manager.Device.SettingsPhaseType))
            {
                if (!Manager.Device.IsCustomMode
                    && (Manager.Device.SettingsPhaseType == PhaseType.emgStim || Manager.Device.SettingsPhaseType == PhaseType.etsStim))
                    return ProtocolV4.EmgEtsPhase;

                return ProtocolV4.PhaseTypeToSettings[Manager.Device.SettingsPhaseType];
            }
            return null;
        }

        public void UpdateParamsList()
        {
            // Rebuilds the grid from scratch, so it must run again after the phase changes before
            // UpdateSelectedSetting can line up with it.
            UniformGrid paramsGrid = (boundView as SettingsView).paramsGrid;
            paramsGrid.Children.Clear();

            SettingType[] settings = GetSettings();
            if (settings != null)
            {
                foreach (SettingType setting in settings)
                {
                    // ArtifactCancellation is skipped here and in UpdateSelectedSetting, so both
                    // walk the same rows in the same order.
                    if (setting != SettingType.ArtifactCancellation)
                    {
                        paramsGrid.Children.Add(new System.Windows.Controls.TextBlock(new Run(setting.ToString())));
                        string propertyName = ProtocolV4.GetPropertyName(setting);
                        Run run = new Run();
                        // The binding has no explicit source, so it resolves the property name
                        // against the inherited DataContext and refreshes the value text one way
                        // as that property changes.
                        run.SetBinding(Run.TextProperty, new Binding(propertyName) { Mode = BindingMode.OneWay });
                        paramsGrid.Children.Add(new System.Windows.Controls.TextBlock(run));
                    }
                }
            }
        }

        public void UpdateSelectedSetting()
        {
            UniformGrid paramsGrid = (boundView as SettingsView).paramsGrid;

            SettingType[] settings = GetSettings();
            if (settings != null)
            {
                // k indexes the name cell of each row and k + 1 its value cell, so k steps by two
                // per shown setting; for example, the third shown setting uses children 4 and 5.
                int k = 0;
                foreach (SettingType setting in settings)
                {
                    if (setting != SettingType.ArtifactCancellation)
                    {
                        // Rows the grid does not contain yet are skipped, such as when the
                        // settings list changed without a rebuild.
                        if (paramsGrid.Children.Count > k + 1)
                        {
                            if (setting == Manager.Device.Setting)
                            {
                                ((paramsGrid.Children[k]) as System.Windows.Controls.TextBlock).FontWeight = FontWeights.Bold;
                                ((paramsGrid.Children[k + 1]) as System.Windows.Controls.TextBlock).FontWeight = FontWeights.Bold;
                            }
                            else
                            {
                                ((paramsGrid.Children[k]) as System.Windows.Controls.TextBlock).FontWeight = FontWeights.Normal;
                                ((paramsGrid.Children[k + 1]) as System.Windows.Controls.TextBlock).FontWeight = FontWeights.Normal;
                            }
                        }

                        k = k + 2;
                    }
                }
            }
        }
    }

    public class SessionsViewModel : ChecklistViewModel
    {
        public void SaveSessions()
        {
            Show.Window(new DownloadSessionsViewModel());
        }
    }

    public abstract class LevelsViewModel : ViewModel
    {
        public DeviceManager Manager => App.DeviceManager;
    }

    public class EmgLevelsViewModel : LevelsViewModel
    {
    }

    public class StimLevelsViewModel : LevelsViewModel
    {
    }

    public class StimLevels4ViewModel : LevelsViewModel
    {
    }

    public class SessionStatisticsViewModel : ChecklistViewModel
    {
        private ProtocolViewModel viewModel;

        public SessionStatisticsViewModel(ProtocolViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public void SaveSession()
        {
            viewModel.DeviceControlled();
        }
    }

    public class ReportStatisticsViewModel : ChecklistViewModel
    {
        public void SaveHomeReport()
        {
            Show.Window(new DownloadHomeReportViewModel(App.Patient));
        }
    }
}
