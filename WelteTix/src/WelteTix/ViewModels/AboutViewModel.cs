/*
 * WelteTix's About dialog: product, version and company.
 */
using ObnoTec;
using ObnoTec.Framework;

namespace WelteTix.ViewModels
{
    public class AboutViewModel : WindowViewModel
    {
        /// <summary>
        /// These pass through to FrameworkApplication and are read each time the view binds; the
        /// dialog keeps no state of its own.
        /// </summary>
        public string Title => FrameworkApplication.Title;
        public string Version => FrameworkApplication.InformationalVersion;
        public string Company => FrameworkApplication.Company;
    }
}
