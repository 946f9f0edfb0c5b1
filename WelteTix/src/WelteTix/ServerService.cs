/*
 * The Windows service that WindowsServiceHelpers registers (the WelteTix exe itself): on start it
 * reads the saved Config and starts the Server on its port, on stop it stops the Server.
 */
using System.Reflection;
using System.ServiceProcess;
using ObnoTec;

namespace WelteTix
{
    public class ServerService : ServiceBase
    {
        private Server server;

        public ServerService()
        {
            ServiceName = typeof(ServerService).Assembly.GetCustomAttribute<AssemblyServiceNameAttribute>().Name;
        }

        protected override void OnStart(string[] args)
        {
            Config config;
            try
            {
                config = Config.FromFile(Program.ConfigPath);
            }
            catch
            {
                config = new Config();
            }
            SecureConfigurationManager.Initialize(enableEncryption: true, forceReencrypt: false, strictMasterKeyMode: true);
            server = new Server();
            server.Start(config.PortNumber);
        }

        protected override void OnStop()
        {
            server?.Stop();
            server = null;
        }
    }
}
