using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObnoTec.Communication;
using ObnoTec.Controls;
using ObnoTec.Data;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.Proxies;
using ObnoTec.ViewModels;
using Condition = ObnoTec.Models.Condition;

namespace ObnoTec
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private readonly Channel<byte[]> packetsChannel = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(500)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
            });
        
        private readonly Channel<bool> connectionStateChannel = Channel.CreateBounded<bool>(
            new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
            });
        
        private readonly Channel<string> deviceAddressChannel = Channel.CreateBounded<string>(
            new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
            });
        
        private readonly Channel<bool> syncRequestChannel = Channel.CreateBounded<bool>(
            new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
            });
        
        private ZmqCommProxy? zmqCommProxy;
        private Action<DateTime, bool, byte[]>? devicePacketHandler;
        
        // NOTE: we keep a reference to this in order to be certain the Mutex lasts as long as our process - else we get complaints about disposed more than once.
        private static Mutex? _singleInstanceMutex; 
        private static bool _isFirstInstance;

        private static MainViewModel? mainViewModel;

        private static DateTime started = System.DateTime.Now;

        private bool switchedOnSessions;

        static App()
        {
            // setup a single instance checking process
            var exeName = System.Reflection.Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "ObnoTec";
            try {
                var mutexId = $"Global\\NORVOVIO_{exeName}_SingleInstance";
                _singleInstanceMutex = new Mutex(true, mutexId, out _isFirstInstance);
            } catch (Exception ex) {
                // if creating the Mutex threw an Exception, it is probably because
                //  another user running us in a different Window-Session than us created it. 
                //  That's ok - let them run, but only for themselves. 
                _isFirstInstance = true;
            }

            if (_isFirstInstance == false) {
                MessageBox.Show(exeName + " is already running.", exeName, MessageBoxButton.OK, MessageBoxImage.Information);
                Environment.Exit(0);
            }
        }

        // Get the port where ZmqCommProxy is publishing (from ZmqCommProxy instance)
        public static int ZmqPublisherPort => ((App)System.Windows.Application.Current).zmqCommProxy?.PublisherPort ?? 0;

        public static string LicenceFile => PathHelper.CommonAppData("licence.bin");

        public static string DatabaseFile => GetDataPath(DatabaseHelper.DatabaseFileName);

        public static string ExportPath => GetDataPath("Export");

        public static string DataPath => GetDataPath("");

        public static string BasePath => PathHelper.GetAppPath();

		public static DeviceManager DeviceManager { get; private set; }

		public static Options Options { get; private set; }

		public static Device Device => DeviceManager.Device;

		public static Config Config { get; private set; }

        public static string LicenceKey { get; set; }

        public static int? MirrorProcessId { get; set; }

		public static Visibility RalveTroVisible => FrameworkApplication.IsRalveTro ? Visibility.Visible : Visibility.Collapsed;

		public static Visibility RalveTroCollapsed => FrameworkApplication.IsRalveTro ? Visibility.Collapsed : Visibility.Visible;

		public static Visibility RalveTroHidden => FrameworkApplication.IsRalveTro ? Visibility.Hidden : Visibility.Visible;

        public static bool NewFeatures => true;

		public static bool ExperimentalFeatures { get; private set; }

		public static Visibility NewFeaturesVisible => NewFeatures ? Visibility.Visible : Visibility.Collapsed;

		public static Visibility NewFeaturesNotVisible => NewFeatures ? Visibility.Collapsed : Visibility.Visible;

		public static Visibility ExperimentalFeaturesVisible => ExperimentalFeatures ? Visibility.Visible : Visibility.Collapsed;

		public static Visibility ExperimentalFeaturesNotVisible => ExperimentalFeatures ? Visibility.Collapsed : Visibility.Visible;

		public static Visibility DebugVisible => Visibility.Collapsed;

		public static bool IsRemote => Config != null && Config.IsRemote;

		public static bool IsLoading { set
			{
				if (mainViewModel != null)
				{
					if (value)
					{
						mainViewModel.ConnectionStateModel = new ReconnectingStateViewModel();
					}
					else
					{
						mainViewModel.ConnectionStateModel = new ConnectedStateViewModel();
					}
				}
			}
		}

		public static User User
		{
			get => mainViewModel.User;
			set => mainViewModel.User = value;
		}

        public static Patient Patient
        {
            get => mainViewModel.Patient;
            set => mainViewModel.Patient = value;
        }

        public static Int64 PatientId
        {
            get
            {
                if (mainViewModel.Patient != null)
                    return mainViewModel.Patient.Id;
                return 0;
            }
        }

        public static ObservableCollection<ConditionViewModel> Conditions
        {
            get
            {
                if (mainViewModel != null)
                    return mainViewModel.Conditions;
                return null;
            }
        }

        public static ObservableCollection<PainTypeViewModel> PainTypes
        {
            get
            {
                if (mainViewModel != null)
                    return mainViewModel.PainTypes;
                return null;
            }
        }

        public static bool MainViewIsManualUpgradeAvailable
        {
            get => mainViewModel.IsManualUpgradeAvailable;
            set => mainViewModel.IsManualUpgradeAvailable = value;
        }

        // temporarily disable logging
        public static void Log(String text)
        {
        }

		public static void LogWithLevel(String text, LogLevel level)
        {
            Log(String.Format("{0}: {1}", level.ToString(), text));
        }

		public static Condition GetCondition(long id)
		{
			if (Conditions == null)
			{
				return null;
			}
			var condition = Conditions.SingleOrDefault(c => c.Id == id);
			return condition?.Condition;
		}

		public static PainType GetPainType(long id)
		{
			if (PainTypes == null)
			{
				return null;
			}
			var painType = PainTypes.SingleOrDefault(c => c.Id == id);
			return painType?.PainType;
		}

		public static void InitializeDatabase()
		{
			if (Config.IsRemote)
			{
				ProxyManager.Instance = new ProxyManager();
				ProxyManager.Instance.Connect(Config.Path, Config.Timeout);
				Repository.RepositoryCreationHandler = CreateRepository;
			}
			else
			{
				ProxyManager.Instance = null;
				Repository.RepositoryCreationHandler = Repository.CreateDefaultRepository;
				var resetTokenPath = PathHelper.CommonAppData("database-reset-pending");
				if (File.Exists(resetTokenPath))
				{
					try
					{
						var brokenDbPath = File.ReadAllText(resetTokenPath).Trim();
						if (File.Exists(DatabaseFile))
						{
							const int maxRetries = 10;
							const int retryDelayMs = 500;
							for (var retryCount = 0; retryCount < maxRetries; retryCount++)
							{
								try
								{
									File.Copy(DatabaseFile, brokenDbPath, true);
									File.Delete(DatabaseFile);
									break;
								}
								catch (IOException)
								{
									if (retryCount >= maxRetries - 1)
									{
										throw;
									}

									Thread.Sleep(retryDelayMs);
								}
							}
						}

						File.Delete(resetTokenPath);
					}
					catch
					{
						// best effort — if move fails, proceed normally
						// delete token
						try
						{
							File.Delete(resetTokenPath);
						}
						catch
						{
						}
					}
				}

				// create the database or load existing one + check if the database version is valid
				if (!File.Exists(DatabaseFile))
				{
					Log("Database does not exist - creating new database with secure encryption");
					try
					{
						// Create new database with SQLCipher (only available major version)
						Database.CreateNewDatabase(DatabaseFile, SecureConfigurationManager.DatabasePassword, FrameworkApplication.IsRalveTro);
						Log("New database created successfully");
					}
					catch (Exception ex)
					{
						Log($"ERROR: Failed to create new database: {ex.Message}");
						throw new ApplicationException("Failed to create new database. Please check Master Key configuration.", ex);
					}
				}

				Database.Instance = DatabaseHelper.TryOpenDatabaseWithFallback(DatabaseFile, Log);
				DatabaseHelper.CheckDatabaseVersion(Database.Instance);
				Database.Instance.CheckDatabaseIntegrity();

				var db = Database.Instance as SQLiteDatabase;
				if (db != null && db.UsesLegacyConnection)
				{
					Log("Database uses legacy RC4 encryption. Migration to SQLCipher is available in Setup menu.");
				}

				ClearOldBackups();
				CreateTodaysBackup();
			}
		}

		public static void BackupData()
		{
			var fileName = Framework.Show.SaveFileDialog(BackupHelper.CreateFileName(), ".zip", "ZIP Files|*.zip");
			if (fileName != null)
			{
				Database.Instance.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
				Database.Instance.Dispose();

				BackupHelper.Backup(fileName, DataPath);
				Show.Notice("BackupComplete");

				InitializeDatabase();
				Options.LastDatabaseBackupDate = DateTime.Now;
				Options.Save();
			}
		}

        public static void RefreshActivePatientGameSessions()
        {
            var parent = mainViewModel.ActiveScreen;
            while (parent != null)
            {
                if (parent is PatientsViewModel)
                {
                    ((PatientsViewModel)parent).RefreshPatientGameSessions();
                    return;
                }
                parent = parent is IStackableScreen ? ((IStackableScreen)parent).Parent : null;
            }
        }

		public static bool EnsureEmgDevice()
		{
			if (DeviceManager.Device.State != DeviceState.Emg)
			{
				Show.Warning(DeviceManager.Device.Type == DeviceType.BravoHR || DeviceManager.Device.Type == DeviceType.BravoLE ? "PleaseSelectEmgCustomBravo" : "PleaseSelectEmgCustom");
				return false;
			}
			return true;
		}

        protected override void OnStartup(StartupEventArgs ea)
		{
			Log("Starting application");
			BluetoothLEDevice.Log = msg => Log("[BLE Device] " + msg);

			// BLE Reader (BLE Mode)
			BluetoothLEReader.Log = msg => Log("[BLE Reader] " + msg);

			// BLE Reader (BT Classic Mode)
			BluetoothClassicReader.Log = msg => Log("[BT Classic Reader] " + msg);

			// Ignore SSL certificate errors for all TLS endpoints when this arg is present.
			// Why: the remote client sometimes fails certificate validation even though it's expected.
			// This flag is intended only for temporary testing — do NOT rely on it in production.
			// Preferred production behavior: import the server certificate into the OS trust store
			// or use a certificate pinning approach instead of ignoring errors.
			if (ea.Args != null && ea.Args.Contains("--ignore-ssl-errors"))
			{
				Log("SSL certificate validation disabled via command line argument");
				ServicePointManager.ServerCertificateValidationCallback =
					(sender, certificate, chain, sslPolicyErrors) => true;
			}

			try
			{
				base.OnStartup(ea);

				// when the last window is closed (registration details window) - keep the application alive
				ShutdownMode = ShutdownMode.OnExplicitShutdown;

				// initialize the Launcher class (used to display Windows as part of the MVVM architecture) with the current assembly
				// NOTE: this assembly needs to contain the view models
				FrameworkApplication.InitializeAssembly(Assembly.GetExecutingAssembly());

				// the WindowsHelper.ShowBugWindow call is here because the custom Exception handler is attached to this class
				WindowsHelper.ShowBugWindow();

				// initialize the framework - this would setup the dispatcher so we can invoke commands from other threads
				InitializeFramework();

				// initialize the language options
				// NOTE: english should be the default
				// make sure the application responds to language changes
				InitializeLocalization();

				// Prerequisite check: VC++ Redistributable is required for low-level HID interop.
				// Runs here because it is the first moment localized strings are available;
				// earlier would crash on untranslated reads on fully-broken (e.g., Win7)
				// installs, later would leave users running through the whole boot before
				// being told AccessBand is going to fail.
				VcRedistCheckResult vcredistCheckResult;
				if (ea.Args != null && ea.Args.Contains("--simulate-missing-vcredist"))
				{
					// AUTOMATED TESTING: Simulate VC++ not installed (no DLL to load)
					vcredistCheckResult = new VcRedistCheckResult
					{
						Installed = false,
						InstalledVersion = null,
						DllLoadable = false,  // Cannot load DLL = VC++ not installed
						Reason = "Runtime not installed (SIMULATED FOR TESTING)"
					};
				}
				else
				{
					// NORMAL OPERATION: Run real VC++ check
					vcredistCheckResult = VcRedistChecker.Check();
				}

				// CRITICAL: Check both registry AND DLL loadability
				// If DLL can't load, AccessBand initialization will fail with FileNotFoundException
				if (!vcredistCheckResult.Installed || !vcredistCheckResult.DllLoadable)
				{
					Log($"VC++ Redistributable check failed: {vcredistCheckResult.Reason}");

					// Show warning to user
					var vcredistWarningResult = Show.Window(new VcRedistWarningViewModel(vcredistCheckResult));
					if (!vcredistWarningResult)
					{
						// user chose Exit
						Log("Application terminated due to missing VC++ Redistributable");
						Shutdown();
						return;
					}
					// user chose Continue - proceed anyway (may fail later with FileNotFoundException)
					Log("User chose to continue despite missing VC++ Redistributable");
				}
				else
				{
					Log($"VC++ Redistributable check passed: version {vcredistCheckResult.InstalledVersion}");
				}

				// load options (from registry)
				Options = new Options();

				// check if the experimental features flag file exists
				ExperimentalFeatures = File.Exists("experimentalfeatures.txt");

				// Initialize secure configuration with X25519+AES256-GCM HMAC protection
				// MUST be called BEFORE any database operations
				try
				{
					SecureConfigurationManager.Initialize(enableEncryption: true, forceReencrypt: false, strictMasterKeyMode: true);
					Log("Secure configuration initialized successfully");
				}
				catch (Exception ex)
				{
					Log($"FATAL: Failed to initialize secure configuration: {ex.Message}");
					Shutdown();
					return;
				}

                // check the licence
				if (!CheckLicenceOrActivate())
					return;

				// allow the user to change the configuration
                if (!LoadConfiguration())
					return;

                if (!InitializeDatabaseAndDirectories())
                    return;

				// initialize options that depend on the database
				Options.Language = TranslationManager.Instance.CurrentLanguage.TwoLetterISOLanguageName;
				Options.Load();
				GraphBaseControl.InitializeOptions(Options);
				LanguageHelper.SetLanguage(Options.Language);

				// initialize sound
				SoundHelper.Initialize();

				if (!Options.IsRegistered)
					Show.Window(new RegistrationDetailsViewModel());

                var user = LoginUser();
                if (user == null)
                {
					Shutdown();
					return;
				}

				InitializePatientsDatabase(user);

				// add default templates
				if (!IsRemote && !Options.AddedDefaultTemplates)
				{
					var templates = TemplateDefaults.GetDefaultTemplates();
					foreach (var template in templates)
					{
						Database.Instance.Insert(template);
					}
					var periods = TemplateDefaults.GetDefaultPeriods();
					foreach (var period in periods)
					{
						Database.Instance.Insert(period);
					}
					Options.AddedDefaultTemplates = true;
					Options.Save();
				}

                // communication initialization
                DeviceManager = new DeviceManager(new DeviceService(), ExperimentalFeatures);
                DeviceManager.UsbSerialDevicesEnabled = !Config.DisableUsbSerialDevices;
                DeviceManager.UseBluetooth = this.IsBluetoothOn();
                DeviceManager.BluetoothClassicDisabled = IsBluetoothClassicDisabled();
                DeviceManager.BluetoothLEDisabled = IsBluetoothLEDisabled();
                DeviceManager.Start();
                
				if (DeviceManager.Device != null)
				{
					DeviceManager.Device.PropertyChanged += Device_PropertyChanged;
					if (this.IsZmqProxyEnabled())
					{
						InitializeZmqCommProxy();
						devicePacketHandler = (time, parityOk, buffer) =>
						{
							if (!parityOk)
								return;
							
							packetsChannel.Writer.TryWrite(buffer);
						};
						DeviceManager.Device.PacketReceived += devicePacketHandler;
					}
                }

				// create main view model
				mainViewModel = new MainViewModel(user);
				Show.Shell = mainViewModel;

				// display main view model
				SlimDxDevice.Init();
				Show.Window(mainViewModel);
				ShutdownDeviceManager();
				ShutdownMirror();
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
			finally
			{
				if (Database.Instance != null)
				{
					Database.Instance.Dispose();
				}
				BluetoothClassicUtility.StopDeviceMonitoring();
				Shutdown();
			}
		}

		public static void ReleaseSingleInstanceMutex()
		{
			if (_isFirstInstance && _singleInstanceMutex != null)
			{
				_singleInstanceMutex.ReleaseMutex();
				_singleInstanceMutex.Dispose();
				_singleInstanceMutex = null;
			}
		}

		protected override void OnExit(ExitEventArgs e)
		{
			ReleaseSingleInstanceMutex();
			base.OnExit(e);
		}

		void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
            var device = (Device)sender;
            if (e.PropertyName == "IsStarted")
			{
				if (device.IsStarted)
				{
                    // switch on sessions - but not if we are already in the middle of running one            
                    if (!switchedOnSessions && mainViewModel.ActiveScreen is not ProtocolViewModel)
                    {
                        Show.Screen(new ProtocolViewModel(), false);
                        switchedOnSessions = true;
                    }
				}
				else
				{
					switchedOnSessions = false;
				}
            }
        }

        protected override string GetApplicationState()
        {
            var screenName = mainViewModel is null ? "no main view" : mainViewModel.ActiveScreen == null ? "null" : mainViewModel.ActiveScreen.GetType().Name;

            var computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();

            // Get OS Info
            var osInfo = computerInfo.OSFullName; // Here we get the OS Info
        
            // Get total RAM size and convert it to bytes 
            var rawRam = computerInfo.TotalPhysicalMemory; // This gets the InBytes
            var totalRam = (rawRam / 1048576) / 1024d;   // This converts the InBytes to GB
                                                          // Convert Physical Memory to Gb and store it
            var totalRamValue = totalRam.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

            return $"Runtime: {System.DateTime.Now - started:hh\\:mm\\:ss} Screen: {screenName} MachineName: {Environment.MachineName} Culture: {CultureInfo.CurrentCulture.EnglishName}\nOS: {osInfo} RAM: {totalRamValue} DB: {(IsRemote ? "remote" : "local")}";
        }

        public static double GetEmg1()
		{
			double mouseY = System.Windows.Forms.Cursor.Position.Y;
			double screenHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
			double y = mouseY / screenHeight;
			return (1 - y);
		}

		public static double GetEmg2()
		{
			double mouseX = System.Windows.Forms.Cursor.Position.X;
			double screenWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
			double x = mouseX / screenWidth;
			return x;
		}

		public static void RefreshTitle()
		{
			mainViewModel?.RefreshWindowTitle();
		}

		User LoginUser()
        {
			if (!Repository.Get<IUserRepository>().HasAny() && Show.Window(new AddUserViewModel()) != AddUserResult.Added)
				return null;
            return Show.Window(new LoginViewModel());
        }

		bool CheckLicenceOrActivate()
		{
			var daysToExpiration = -1;
			if (!FrameworkApplication.IsRalveTro)
			{
				LicenceKey = SecurityUtility.GetLicenceKey(LicenceFile, out daysToExpiration);
				if (daysToExpiration == -1)
				{
					var licenceFileText = File.ReadAllText(LicenceFile);
					if (SecurityUtility.GetEmail(licenceFileText) == null && !SecurityUtility.IsOffline(licenceFileText))
					{
						var email = Show.Window(new EmailViewModel()) ?? "";
						File.WriteAllText(LicenceFile, SecurityUtility.SetEmail(licenceFileText, email));
					}
				}
			}
			return daysToExpiration == -1 || Show.Window(new ActivateViewModel(daysToExpiration));
		}

		bool ChangeConfig()
		{
			if (FrameworkApplication.IsRalveTro)
			{
				Config = new Config { IsRemote = false, Path = "" };
			}
			else
			{
				Config = Show.Window<Config>(new ConfigViewModel(Config));
			}
			Config?.Save(FrameworkApplication.ConfigPath);
			return Config != null;
		}

		bool IsBluetoothOn()
		{
			return FrameworkApplication.GetAssemblyValue<AssemblyBluetoothAttribute, bool>(a => a.On);
		}

		bool IsBluetoothClassicDisabled()
		{
            if (FrameworkApplication.GetAssemblyValue<AssemblyBluetoothDisableClassic, bool>(a => a.On))
                return true;
            
            return Config?.DisableBluetoothClassic ?? false;
        }

		bool IsBluetoothLEDisabled()
		{
            if (FrameworkApplication.GetAssemblyValue<AssemblyBluetoothDisableLE, bool>(a => a.On))
                return true;

            return Config?.DisableBluetoothLowEnergy ?? false;
        }

		bool IsZmqProxyEnabled()
		{
            return FrameworkApplication.GetAssemblyValue<AssemblyEnableZmqProxy, bool>(a => a.On);
		}

		bool LoadConfiguration()
		{
			try
			{
				Config = Config.FromFile(ConfigPath);
				return true;
			}
			catch
			{
				return ChangeConfig();
			}
		}

		bool InitializeDatabaseAndDirectories()
		{
			var finished = false;
			do
			{
				try
				{
					InitializeDirectories();
					InitializeDatabase();
					finished = true;
				}
				catch (DatabaseKeyMismatchException ex)
				{
					LogException(ex);

					// Check if this is related to password recovery
					if (ex.IsPasswordRelated)
					{
						if (FrameworkApplication.IsRalveTro)
						{
							if (!Show.Confirmation("DatabaseKeyMismatchRecoverMasterKey", $"\n\n{ex.Message}"))
							{
								return false;
							}

							if (!Show.Window(new RecoveryKeyViewModel() { Mode = RecoveryKeyMode.RestoreOnly }))
							{
								continue;
							}
							SecureConfigurationManager.Initialize(enableEncryption: true, forceReencrypt: false, strictMasterKeyMode: true);
							continue;
						}
						if (Show.Confirmation("DatabaseKeyMismatchRecoverMasterKey", $"\n\n{ex.Message}") &&
							Show.Window(new RecoveryKeyViewModel() { Mode = RecoveryKeyMode.RestoreOnly }))
						{
							// Retry after recovery key restored
							SecureConfigurationManager.Initialize(enableEncryption: true, forceReencrypt: false, strictMasterKeyMode: true);
							continue;
						}
						if (!Show.Confirmation("ConfirmChangeConfig", $"\n\n{ex.Message}") || !ChangeConfig())
						{
							return false;
						}
					}
					else
					{
						if (!Show.Confirmation("ConfirmChangeConfig", $"\n\n{ex.Message}") || !ChangeConfig())
						{
							return false;
						}
					}
				}
				catch (Exception ex)
				{
					LogException(ex);
					if (!Show.Confirmation("ConfirmChangeConfig", $"\n\n{ex.Message}") || !ChangeConfig())
					{
						return false;
					}
				}
			} while (!finished);
			return true;
		}

		void InitializeFramework()
		{
			ExecuteWpf.InitializeWithDispatcher();
			ReflectiveCommand.HandleException += (s, e) => HandleException(e.Result);
			ViewModelBinder.SetBoundProperty<Controls.ColorPicker>(Controls.ColorPicker.ColorProperty);
			ViewModelBinder.SetBoundProperty<PasswordBox>(PasswordBoxHelper.PasswordProperty);
			ViewModelBinder.SetBoundProperty<Controls.SerialNumber>(Controls.SerialNumber.SerialProperty);
			ViewModelBinder.SetBoundProperty<Controls.TemplateCanvas>(Controls.TemplateCanvas.SamplesProperty);
		}

		void InitializeLocalization()
		{
			var manager = TranslationManager.Instance;
			manager.AddTag("{company}", FrameworkApplication.Company);
			manager.AddTag("{product}", FrameworkApplication.Title);
			Translate.AddTranslateHandler<PainType>(p => Tuple.Create("PainType_" + p.Name, p.Name));
			Translate.AddTranslateHandler<Condition>(p => Tuple.Create("Condition_" + p.Name, p.Name));
			ITranslationProvider resxTranslationProvider = new ResxTranslationProvider("ObnoTec.Resources.Resources", System.Reflection.Assembly.GetExecutingAssembly());
			if (FrameworkApplication.IsRalveTro)
			{
				resxTranslationProvider = new RalveTroTranslationProvider(resxTranslationProvider);
			}
			manager.TranslationProvider = resxTranslationProvider;
			var english = manager.Languages.Single(l => l.TwoLetterISOLanguageName == "en");
			// NOTE: on some cultures in some computers will return null which will cause issues
			var current = manager.Languages.SingleOrDefault(l => l.TwoLetterISOLanguageName == CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
			// NOTE: a temporary solution - we will default to English if the language is not available
			manager.CurrentLanguage = current ?? english;
		}

		void InitializeDirectories()
		{
			DirectoryUtil.EnsureDirectory(DataPath);
			DirectoryUtil.EnsureDirectory(TempPath);
			DirectoryUtil.EnsureDirectory(ExportPath);
		}

		void ShutdownDeviceManager()
		{
            try
            {
                var bluetoothDevice = DeviceManager.ConnectedDevice as BluetoothClassicDevice;

				// Clean disconnect: unregister event handlers before stopping DeviceManager
				if (Device != null)
				{
					if (devicePacketHandler != null)
					{
						Device.PacketReceived -= devicePacketHandler;
						devicePacketHandler = null;
					}

					Device.PropertyChanged -= Device_PropertyChanged;
				}

                DeviceManager.Stop();
                
                Options.LastBluetoothAddress = bluetoothDevice == null ? 0 : bluetoothDevice.Address;
                Options.LastBluetoothName = bluetoothDevice == null ? null : bluetoothDevice.Name + "-" + bluetoothDevice.NorvovioId;
                Options.SaveBluetooth();
                if (Options.RememberLastConfiguration && !FrameworkApplication.IsRestarting)
                    Options.Save();
            }
            catch
            {
            }
        }

		void ShutdownMirror()
		{
			if (MirrorProcessId != null)
			{
				try
				{
					var mirrorProcess = System.Diagnostics.Process.GetProcessById((int)MirrorProcessId);
					if (mirrorProcess != null)
					{
						mirrorProcess.Kill();
					}
				}
				catch
				{
				}
			}
		}

		void InitializePatientsDatabase(User user)
		{

			// NOTE: we need to send a username and password to the server
			if (Config.IsRemote)
			{
				ProxyManager.Instance.Authorize(user.Login, user.EnteredPassword);
			}

			// NOTE: we do not want to keep the password in memory
			user.EnteredPassword = null;
		}

        void InitializeZmqCommProxy(CancellationToken token = default(CancellationToken))
        {
            zmqCommProxy = new ZmqCommProxy(this.packetsChannel.Reader, this.connectionStateChannel.Reader, this.deviceAddressChannel.Reader, this.syncRequestChannel.Writer, Config?.ZmqPublisherPort, token);
            zmqCommProxy.Start();

            // Background task: publish connection state changes to channel (dedicated task)
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // Publish device address if Bluetooth (dedicated task - continues publishing even if address doesn't change)
                    if (DeviceManager.ConnectedDevice is BaseBluetoothDevice btDevice)
                    {
                        // Convert ulong address to MAC format (XX:XX:XX:XX:XX:XX)
                        var address = btDevice.Address.ToString("X12");
                        var formattedAddress = string.Join(":",
                            Enumerable.Range(0, 6).Select(i => address.Substring(i * 2, 2)));

                        deviceAddressChannel.Writer.TryWrite(formattedAddress);
                    }

                    // Check connection state (dedicated task - continues publishing every second)
                    var isConnected = DeviceManager.Device?.IsConnected ?? false;
                    connectionStateChannel.Writer.TryWrite(isConnected);

                    // Every 1000 ms - dedicated task should not be mixed with other operations
                    try
                    {
                        await Task.Delay(1000, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            });

            // Background task (dedicated task): Read sync requests from channel
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Blocking read - wait for sync request
                        var shouldSync = await syncRequestChannel.Reader.ReadAsync(token);
                        
                        if (!shouldSync)
                            continue;
                        
                        // shouldSync == true - execute sync
                        try
                        {
                            if (DeviceManager?.Device?.Connection == null)
                                continue;
                            if (!DeviceManager.Device.IsConnected)
                                continue;
                            
                            await DeviceManager.Device.Connection.SyncAsync();
                        }
                        catch (OperationCanceledException)
                        {
                            // let cancellation exit the loop
                            throw;
                        }
                        catch(Exception ex)
                        {
                            // don't interrupt main polling on sync errors
                            continue;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break; // Cancellation signalled - exit loop
                    }
                }
            });
        }

		static void ClearOldBackups(string path)
		{
			try
			{
				Directory.EnumerateFiles(path, "*.db")
					.Where(x => Path.GetFileName(x) != DatabaseHelper.DatabaseFileName )
					.Where(x => Regex.IsMatch(Path.GetFileNameWithoutExtension(x), @"^Database-\d+-\d+(-\d+)?$"))
					.Select(x => new { FileName = x, Date = File.GetLastWriteTime(x) })
					.OrderByDescending(x => x.Date)
					.Skip(10)
					.ToList()
					.ForEach(f => File.Delete(f.FileName));
			} catch
			{
			}
		}

		static void ClearOldBackups()
		{
			ClearOldBackups(GetDataPath(""));
			if (!IsCommonPath())
			{
				ClearOldBackups(PathHelper.CommonAppData(""));
			}
		}

		static void CreateTodaysBackup()
		{
			try
			{
				Database.Instance.Execute("PRAGMA wal_checkpoint(TRUNCATE)");

				var databaseFileName = string.Format("Database-{0:yyyy}-{0:MM}-{0:dd}.db", DateTime.Now);
				File.Copy(DatabaseFile, GetDataPath(databaseFileName), true);
				if (!IsCommonPath())
				{
					File.Copy(DatabaseFile, PathHelper.CommonAppData(databaseFileName), true);
				}
			}
			catch
			{
			}
		}

		static bool IsCommonPath()
		{
			return Config.IsRemote || string.IsNullOrWhiteSpace(Config.Path);
		}

		static string GetDataPath(string fileName)
		{
			if (IsCommonPath())
			{
				return PathHelper.CommonAppData(fileName);
			}
            return Path.Combine(Config.Path, fileName);
        }

        static object CreateRepository(Type interfaceType)
		{
			var repositoryName = interfaceType.Name.Substring(1);
			var typeName = $"ObnoTec.Proxies.{repositoryName.Replace("Repository", "ProxyRepository")}";
			return Activator.CreateInstance(Assembly.GetAssembly(typeof(Repository)).GetType(typeName), ProxyManager.Instance);
		}

		public App() : base()
        {
        }

		public enum LogLevel
		{
			Error,
			Warning,
			Info,
			Debug,
			Trace,
		}
    }
}
