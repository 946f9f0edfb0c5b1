/*
 * The WelteTix window application: sets up the framework and the translations, loads the Config,
 * initializes the key manager and shows the main window, whose view model runs the server. On
 * exit it saves the Config (the service reads it) and closes the database.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using ObnoTec;
using ObnoTec.Framework;
using ObnoTec.Localization;
using WelteTix.ViewModels;

namespace WelteTix
{
    public partial class App : FrameworkApplication
    {
        /// <summary>
        /// Read from the AssemblyServiceName attribute, the same value ServerService takes as its
        /// ServiceName, so MainViewModel's sc queries look up the name the service runs under.
        /// </summary>
        public static string ServiceName => GetAssemblyValue<AssemblyServiceNameAttribute, string>(a => a.Name);

        public static string ServiceDisplayName => Title;

        public static string ServiceDescription => GetAssemblyValue<AssemblyServiceDescriptionAttribute, string>(a => a.Description);

        /// <summary>
        /// Set once in OnStartup and then changed in place by MainViewModel; the finally block
        /// writes it back to Program.ConfigPath.
        /// </summary>
        public static Config Config { get; private set; }

        public static string DataPath => Program.DataPath;

        public static string DatabaseFile => Program.DatabaseFile;

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                base.OnStartup(e);
                // With explicit shutdown, closing the main window does not end the process; the
                // Shutdown call in the finally block ends it, after the Config is saved and the
                // database closed.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                FrameworkApplication.InitializeAssembly(Assembly.GetExecutingAssembly());
                ExecuteWpf.InitializeWithDispatcher();
                ReflectiveCommand.HandleException += (s, ea) => HandleException(ea.Result);
                // Config.xml lives in this same folder, so the folder must exist before the Config
                // is read here or saved on exit.
                DirectoryUtil.EnsureDirectory(DataPath);

                try
                {
                    Config = Config.FromFile(Program.ConfigPath);
                }
                catch
                {
                    // A missing or unreadable file falls back to defaults (PortNumber =
                    // Program.DefaultPortNumber), and those defaults are written out on exit.
                    Config = new Config();
                }
                // Runs after the Config is loaded because it applies Config.Language.
                InitializeLocalization();

                SecureConfigurationManager.Initialize(enableEncryption: true, forceReencrypt: false, strictMasterKeyMode: true);

                Show.Window(new MainViewModel());
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                try
                {
                    // Config is still null if startup threw before loading it, and then nothing is
                    // saved.
                    Config?.Save(Program.ConfigPath);
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
                if (Database.Instance != null)
                {
                    Database.Instance.Dispose();
                    Database.Instance = null;
                }
                Shutdown();
            }
        }

        void InitializeLocalization()
        {
            var manager = TranslationManager.Instance;
            manager.AddTag("{product}", FrameworkApplication.Title);
            manager.TranslationProvider = new ResxTranslationProvider("WelteTix.Resources.Resources", Assembly.GetExecutingAssembly());
            // Single throws unless exactly one provided language is English, and that exception
            // ends startup through the outer catch.
            manager.CurrentLanguage = manager.Languages.Single(l => l.TwoLetterISOLanguageName == "en");
            LanguageHelper.SetLanguage(Config.Language);
        }
    }
}
