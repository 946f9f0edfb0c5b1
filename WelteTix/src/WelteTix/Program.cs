/*
 * WelteTix's entry point. Started by a user it shows the window (App); started by the service
 * control manager (not interactive) it runs ServerService. The service path loads no WPF type,
 * which is why the window starts in a method of its own and why the files the window and the
 * service share are named here rather than in App.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using ObnoTec;

namespace WelteTix
{
    public static class Program
    {
        /// <summary>Constants.DefaultPortNumber, which the ObnoTec client uses; Constants itself loads WPF types.</summary>
        public const int DefaultPortNumber = 56432;

        public static string DataPath => PathHelper.CommonAppData("");

        public static string DatabaseFile => Path.Combine(DataPath, DatabaseHelper.DatabaseFileName);

        public static string ConfigPath => PathHelper.CommonAppData("Config.xml");

        [STAThread]
        public static void Main()
        {
            if (Environment.UserInteractive)
            {
                RunWindow();
            }
            else
            {
                ServiceBase.Run(new ServerService());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunWindow()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
