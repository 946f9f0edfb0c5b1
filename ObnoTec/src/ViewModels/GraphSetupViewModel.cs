/*
 * Setup screen whose reset restores the graph option defaults.
 */
namespace ObnoTec.ViewModels
{
    public class GraphSetupViewModel : SetupBaseViewModel
    {
        public override void SetDefaults()
        {
            Options.SetGraphDefaults();
        }
    }
}
