using System.Windows;
using ObnoTec.Framework;
using ObnoTec.Localization;

namespace ObnoTec.ViewModels
{
	public class AboutViewModel : WindowViewModel
	{
		public string Version => FrameworkApplication.InformationalVersion;
		public string BuildMetadata => FrameworkApplication.BuildMetadata;
		public Visibility BuildMetadataVisibility => string.IsNullOrWhiteSpace(BuildMetadata) ? Visibility.Collapsed : Visibility.Visible;
		public string Title => FrameworkApplication.Title;
		public string LicenceKey => App.LicenceKey;
		public string GTIN => FrameworkApplication.GTIN;
		public string CopyrightWarning => Translate.String("CopyrightWarning")
			.Replace("{software}", FrameworkApplication.Title)
			.Replace("{company}", FrameworkApplication.Company);
	}
}
