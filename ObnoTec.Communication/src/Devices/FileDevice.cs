/*
 * Presents a recorded file as a device that needs no PIN. The constructor stores the path and
 * cancellation token, and each ConnectAsync call hands both to a new FileReader.
 */
using System.IO;
using System.Net.WebSockets;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication.Devices
{
    public class FileDevice : BaseDevice
    {
        #region Fields
        private string fileName;
        private readonly CancellationToken token;
        #endregion

        #region Properties
        /// <summary>
        /// Shows only the file name without its folder, so a path ending in rec.dat gives "[File]:
        /// rec.dat".
        /// </summary>
        public string Description
        {
            get
            {
                return "[File]: " + Path.GetFileName(fileName);
            }
        }
        #endregion

        #region ContstructorDestructor      
        /// <summary>
        /// The token defaults to CancellationToken.None, which can never be cancelled.
        /// </summary>
        public FileDevice(string fileName, CancellationToken token = default(CancellationToken))
            : base(DeviceKind.Other)
        {
            this.fileName = fileName;
            this.token = token;
            IsPinRequired = false;
        }
        #endregion

        #region BaseDevice implementation
        /// <summary>
        /// Returns a new reader on every call; the device keeps no reader of its own.
        /// </summary>
        public override Task<IConnection> ConnectAsync()
        {
            return Task.FromResult<IConnection>(new FileReader(fileName, token));
        }
        #endregion
    }
}
