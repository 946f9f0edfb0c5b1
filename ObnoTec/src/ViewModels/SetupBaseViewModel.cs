/*
 * Base for settings dialogs that edit the shared App.Options: it loads them on activation, saves
 * on OK, and reloads on Cancel to discard unsaved edits.
 */
using ObnoTec.Framework;

namespace ObnoTec.ViewModels
{
	public abstract class SetupBaseViewModel : WindowViewModel
	{
		public abstract void SetDefaults();

		public Options Options { get { return App.Options; } }

		public override void Activate()
		{
			Options.Load();
		}

		public void OK()
		{
			Options.Save();
			this.Close();
		}
		public override void Cancel()
		{
			Options.Load();
			this.Close();
		}
	}
}
