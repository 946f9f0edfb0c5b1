/*
 * Dialog for choosing the mirror release base directory. The path starts from an existing Config,
 * and the user can type it or pick it with a folder dialog. OK returns a new Config that holds
 * only MirrorReleaseBaseDir. Cancel returns null.
 */
using ObnoTec.Framework;
using System.IO;
using System.Reflection;

namespace ObnoTec.ViewModels
{
    public class MirrorConfigViewModel : WindowViewModel<Config>
    {
        private string _mirrorPath;

        /// <summary>
        /// A UI property that stores the mirror release base directory.
        /// It is returned as <see cref="Config.MirrorReleaseBaseDir"/>
        /// if the OK button is clicked.
        /// </summary>
        public string MirrorPath
        {
            get { return _mirrorPath; }
            set
            {
                if (_mirrorPath != value)
                {
                    _mirrorPath = value;
                    NotifyChange(() => MirrorPath);
                }
            }
        }

        public MirrorConfigViewModel()
        {
        }

        public MirrorConfigViewModel(Config config) : this()
        {
            if (config != null)
            {
                MirrorPath = config.MirrorReleaseBaseDir;
            }
        }

        public override void Cancel()
        {
            Close(null);
        }

        public void OK()
        {
            // The caller receives a fresh Config, not the one passed to the constructor, so no
            // other settings are carried over.
            Close(new Config{MirrorReleaseBaseDir = MirrorPath});
        }

        public void Browse()
        {
            var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The folder dialog opens in the executable's folder. A null result, as from a
            // cancelled dialog, keeps the current path.
            MirrorPath = Show.OpenFolderDialog(exePath) ?? MirrorPath;
        }
    }
}
