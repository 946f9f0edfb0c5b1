/*
 * Backs the configuration dialog that chooses a local or remote database path and the interface
 * language, and that restores the database from backups. The two location modes share one flag. OK
 * returns a Config holding only the path for the active mode, while Cancel returns null. When a
 * configuration already exists, the constructor lists restore points from the data folder, plus a
 * final entry that asks for a zip backup. Choosing an entry in SelectedRestore runs the restore at
 * once, and every completed restore releases the open database and restarts the application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObnoTec.Framework;
using ObnoTec.Data;
using ObnoTec.Models;
using System.IO;
using System.Windows.Controls;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// One restore choice: a display name and either a .db file path or the "&lt;BACKUP&gt;"
    /// marker.
    /// </summary>
    public class RestoreItem
    {
        public string Name { set; get; }
        public string Path { set; get; }
    }

    public class ConfigViewModel : WindowViewModel<Config>
    {
        // Properties

        private Boolean _isRemote;

        public Boolean IsRemote
        {
            get { return _isRemote; }
            set
            {
                if (_isRemote != value)
                {
                    _isRemote = value;
                    NotifyChange(() => IsRemote);
                    NotifyChange(() => IsLocal);
                }
            }
        }

        /// <summary>
        /// IsRemote and IsLocal are two views of _isRemote, so each setter notifies both. Setting
        /// IsLocal to true flips the flag only when _isRemote is currently true.
        /// </summary>
        public Boolean IsLocal
        {
            get { return !_isRemote; }
            set
            {
                if (_isRemote == value)
                {
                    _isRemote = !value;
                    NotifyChange(() => IsLocal);
                    NotifyChange(() => IsRemote);
                }
            }
        }

        private String _localPath;

        public String LocalPath
        {
            get { return _localPath; }
            set
            {
                if (_localPath != value)
                {
                    _localPath = value;
                    NotifyChange(() => LocalPath);
                }
            }
        }

        private String _remotePath;

        public String RemotePath
        {
            get { return _remotePath; }
            set
            {
                if (_remotePath != value)
                {
                    _remotePath = value;
                    NotifyChange(() => RemotePath);
                }
            }
        }

        private Language _language;

        public Language Language
        {
            get { return _language; }
            set
            {
                if (_language != value)
                {
                    _language = value;
                    NotifyChange(() => Language);
                }
            }
        }

        /// <summary>
        /// Filled only when a configuration exists; otherwise it stays null.
        /// </summary>
        public IEnumerable<RestoreItem> Restores { get; private set;  }

        public Boolean HasConfig { get; private set; }

        public RestoreItem SelectedRestore
        {
            // Always null, so the selector never holds a choice and picking the same entry again
            // still reaches the setter.
            get{ return null; }
            set
            {
                if (value != null)
                {
                    // The marker entry leads to the zip restore instead of a file copy.
                    if (value.Path == "<BACKUP>")
                    {
                        Restore();
                    }
                    else
                    {
                        var result = Show.Confirmation("ConfirmRestore");
                        if (result)
                        {
                            if (Database.Instance != null)
                            {
                                // The database is disposed before its file is overwritten, and the
                                // restart reopens the copied file.
                                Database.Instance.Dispose();
                            }
                            File.Copy(value.Path, App.DatabaseFile, true);
                            Show.Notice("RestoreComplete");
                            ProcessHelper.RestartApplication();
                        }
                    }
                }
            }
        }

        // Constructor

        public ConfigViewModel()
        {
            // Language

            Language = LanguageHelper.GetCurrentLanguage();

            // Restore

            HasConfig = App.Config != null;
            if (HasConfig)
            {
                // Every .db file in the data folder except the live database becomes an entry;
                // "Database-Backup1.db" is shown as "Backup1".
                var restores = Directory.EnumerateFiles(App.DataPath, "*.db").Where(x => Path.GetFileName(x) != DatabaseHelper.DatabaseFileName).Select(x => new RestoreItem() { Name = Path.GetFileName(x).Replace("Database-","").Replace(".db",""), Path = x }).ToList();
                restores.Sort( (a, b) => string.Compare(a.Name, b.Name));
                // Added after sorting, so the zip-backup entry always stays last.
                restores.Add(new RestoreItem() { Name = ObnoTec.Localization.Translate.String("BackupFile"), Path = "<BACKUP>" });
                Restores = restores;
            }
        }

        public ConfigViewModel(Config config)
            : this()
        {
            // A null config leaves both paths empty and the mode local.
            if (config != null)
            {
                IsRemote = config.IsRemote;
                if (IsRemote)
                {
                    RemotePath = config.Path;
                }
                else
                {
                    LocalPath = config.Path;
                }
            }
        }

        // Actions

        public override void Cancel()
        {
            Close(null);
        }

        public void OK()
        {
            App.Options.Language = Language.Id;
            // Only the path of the active mode is kept; the other path is dropped.
            Close(new Config() { IsRemote = IsRemote, Path = (IsRemote ? RemotePath : LocalPath) });
        }

        public void Browse()
        {
            // A cancelled folder dialog returns null and keeps the previous path.
            LocalPath = Show.OpenFolderDialog(null) ?? LocalPath;
        }

        public void Restore()
        {
            var path = Show.OpenFileDialog(App.DataPath, "ZIP Files|*.zip");
            if (path != null)
            {
                var result = Show.Confirmation("ConfirmRestore");
                if (result)
                {
                    if (Database.Instance != null)
                    {
                        // The TRUNCATE checkpoint writes SQLite's write-ahead log into the main
                        // database file and empties the log before the connection closes.
                        Database.Instance.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
                        Database.Instance.Dispose();
                    }
                    BackupHelper.Restore(path, App.DataPath);
                    Show.Notice("RestoreComplete");
                    ProcessHelper.RestartApplication();
                }
            }
        }

        /// <summary>
        /// Opens the master key recovery dialog to restore an older backup's master key.
        /// On success, restarts the application to use the recovered key.
        /// </summary>
        public void RecoverMasterKey()
        {
            var vm = new RecoveryKeyViewModel
            {
                Mode = RecoveryKeyMode.RestoreOnly
            };
            var success = Show.Window<bool>(vm);
            if (success)
            {
                ProcessHelper.RestartApplication();
            }
        }

    }
}
