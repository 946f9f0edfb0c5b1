/*
 * Exposes the application-wide condition list for protocol setup, and restores protocol defaults
 * through the shared options.
 */
using ObnoTec.Models;
using System.Collections.ObjectModel;

namespace ObnoTec.ViewModels {
    public class ProtocolSetupViewModel : SetupBaseViewModel {
        public ObservableCollection<ConditionViewModel> Conditions => App.Conditions;

        public override void SetDefaults() {
            Options.SetProtocolDefaults();
        }
    }
}
