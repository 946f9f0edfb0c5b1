/*
 * Base WPF application that exposes metadata read from one registered assembly, the common data
 * paths, and error handling that reports exceptions to a web endpoint and a local log.
 * InitializeAssembly must be called before any version or attribute property is read, because they
 * all go through the stored assembly. Subclasses can override GetApplicationState to add context
 * to error reports.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Windows;

using ObnoTec.Localization;

namespace ObnoTec
{
    public class FrameworkApplication : Application
    {
        /// <summary>
        /// Set only by InitializeAssembly and null until then; every member that reads it throws in
        /// that state.
        /// </summary>
        private static Assembly assembly;

        public static string ErrorLogPath { get { return PathHelper.CommonAppData("Errors.txt"); } }
        public static string ConfigPath { get { return PathHelper.CommonAppData("Config.xml"); } }
        public static string TempPath { get { return PathHelper.CommonAppData("Temp"); } }
        /// <summary>
        /// The installer folder is named from the product title and full version; title "App" and
        /// version 2.3.14 give Installer\App 2.3.14 under common app data.
        /// </summary>
        public static string InstallerPath { get { return PathHelper.CommonAppData(Path.Combine("Installer", Title + " " + FullVersion)); } }        
        public static bool IsRestarting { get; set; }

        /// <summary>
        /// Major and minor only, e.g. 2.3 for assembly version 2.3.14.0.
        /// </summary>
        public static string Version
        {
            get
            {
                var v = GetVersion();
                return v.Major.ToString() + "." + v.Minor.ToString();
            }
        }

        public static string FullVersion
        {
            get
            {
                var v = GetVersion();
                return v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString();
            }
        }

        public static string InformationalVersion
        {
            get
            {
                return GetAssemblyValue<AssemblyInformationalVersionAttribute, string>(a => a.InformationalVersion) ?? "";
            }
        }

        public static string BuildMetadata
        {
            get
            {
                return GetAssemblyValue<AssemblyBuildMetadataAttribute, string>(a => a.Metadata) ?? "";
            }
        }

        /// <summary>
        /// Same format as FullVersion.
        /// </summary>
        public static string UpdatesVersion
        {
            get
            {
                var v = GetVersion();
                return v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString();
            }
        }

        public static string Title
        {
            get
            {
                return GetAssemblyValue<AssemblyProductAttribute, string>(a => a.Product) ?? "";
            }
        }

        public static string GTIN
        {
            get
            {
                return GetAssemblyValue<AssemblyGTINAttribute, string>(a => a.GTIN) ?? "";
            }
        }

        public static string Url
        {
            get
            {
                return GetAssemblyValue<AssemblyUrlAttribute, string>(a => a.Url) ?? "";
            }
        }

        public static string SupportUrl
        {
            get
            {
                return GetAssemblyValue<AssemblySupportUrlAttribute, string>(a => a.Url) ?? "";
            }
        }

        public static string Name
        {
            get
            {
                return GetAssemblyValue<AssemblyTitleAttribute, string>(a => a.Title) ?? "";
            }
        }

        public static string Company
        {
            get
            {
                return GetAssemblyValue<AssemblyCompanyAttribute, string>(a => a.Company) ?? "";
            }
        }

        public static int BrandColor
        {
            get
            {
                // 0 when the attribute is absent.
                return GetAssemblyValue<AssemblyBrandColorAttribute, int>(a => a.Color);
            }
        }

        public static bool IsRalveTro
        {
            get
            {
                // False when the attribute is absent, since GetAssemblyValue then returns
                // default(bool).
                return GetAssemblyValue<AssemblyRalveTro, bool>(a => a != null && a.IsRalveTro);
            }
        }

        public static FrameworkApplication CurrentApp
        {
            get
            {
                // Null when the running Application is not a FrameworkApplication.
                return Application.Current as FrameworkApplication;
            }
        }

        public static Version GetVersion()
        {
            return assembly.GetName().Version;
        }

        /// <summary>
        /// Reads the first non-inherited attribute of type T on the assembly and projects it with
        /// func. When the attribute is absent it returns default(V), which the string properties
        /// turn into "".
        /// </summary>
        public static V GetAssemblyValue<T, V>(Func<T, V> func) where T : Attribute
        {
            var attr = assembly.GetCustomAttributes(typeof(T), false).FirstOrDefault() as T;
            if (attr != null)
            {
                return func(attr);
            }
            return default(V);
        }
        
        /// <summary>
        /// Logging and the message box are both wrapped in a catch-all, so this method never
        /// throws.
        /// </summary>
        public void HandleException(Exception e)
        {
            try
            {
                LogException(e);
                MessageBox.Show(e.Message, Translate.String("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
        
        public void LogException(Exception e)
        {
            // DoNotLogException instances are skipped entirely: they are neither sent nor written.
            if (e is DoNotLogException)
                return;

            try
            {
                var errorString = e.ToString();
                var state = GetApplicationState();

                if (!String.IsNullOrWhiteSpace(BuildMetadata))
                {
                    // Build metadata, when present, goes before the application state in the
                    // report.
                    state = "Build: " + BuildMetadata + Environment.NewLine + state;
                }

                // Sends the title, the version and a message made of state, a blank line and the
                // exception text to the configured Url with "SubmitError" appended; the call's
                // result is not used.
                WebHelper.HttpPostAsync(
                    Url + "SubmitError", 
                    new {
                        AppName = Title,
                        AppVersion = FullVersion,
                        ErrorMessage = state + Environment.NewLine + Environment.NewLine + errorString
                    }
                );

                if (!File.Exists(ErrorLogPath))
                {
                    File.WriteAllText(ErrorLogPath, "");
                }

                // Each entry is a local timestamp, the exception text and a blank line, appended
                // so earlier entries are kept.
                var text = DateTime.Now.ToString() + Environment.NewLine + errorString + Environment.NewLine + Environment.NewLine;
                File.AppendAllText(ErrorLogPath, text);
            }
            catch { }
        }

        public static void InitializeAssembly(Assembly _assembly)
        {
            assembly = _assembly;
        }

        /// <summary>
        /// The default contributes no state; whatever an override returns goes at the head of every
        /// error report.
        /// </summary>
        protected virtual string GetApplicationState()
        {
            return "";
        }
    }
}
