/*
 * Exposes the shared application device manager to a stimulation view for binding.
 */
using ObnoTec.Communication;
using ObnoTec.Framework;

namespace ObnoTec.ViewModels.Helpers
{
	public class StimViewModel : ViewModel
	{
		public DeviceManager Manager
		{
			get
			{
				return App.DeviceManager;
			}
		}

		public StimViewModel()
		{
		}
	}
}
