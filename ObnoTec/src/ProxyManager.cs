/*
 * Keeps a TCP connection from the terminal to the central server. Connect resolves the address,
 * opens the socket and checks protocol compatibility before a background thread starts
 * re-validating about once a second. Every exchange is a request followed by one framed reply
 * (Int32 type, Int32 length, payload). The shared locker makes pings, login and user packets take
 * turns on the single reader/writer pair. If the ping finds a broken link, it reconnects.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using ObnoTec.Localization;
using ObnoTec.Data;

namespace ObnoTec
{
    public sealed class ProxyManager : IDisposable
    {
        public static ProxyManager Instance;

        Int32 timeout;
        IPEndPoint endPoint;
        TcpClient client;
        BinaryReader reader;
        BinaryWriter writer;
        Thread pingThread;

        /// <summary>
        /// Guards client, reader and writer, so that one request and its reply are never
        /// interleaved with another.
        /// </summary>
        readonly Object locker = new Object();
        private Boolean running = true;

        #region Public Members

        public void Connect(String address, Int32 timeout)
        {
            address = address ?? "";
            this.timeout = timeout;

            // The address has the form "host:port". For example, "server:9000" gives port 9000,
            // and "server" with no colon uses Constants.DefaultPortNumber. Only the first IPv4
            // address returned for the host is used.
            var addressParts = address.Split(':');

            var ip = addressParts[0];

            Int32 port = addressParts.Length > 1 ? Int32.Parse(addressParts[1]) : Constants.DefaultPortNumber;
            IPAddress ipAddress = Dns.GetHostAddresses(ip).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            endPoint = new IPEndPoint(ipAddress, port);

            Connect();

            // If validation fails, the socket is closed before the exception is rethrown, so no
            // half-open connection is left behind.
            try
            {
                ValidateProtocol();
            }
            catch
            {
                Disconnect();
                throw;
            }

            // The keep-alive thread starts only after the first validation has succeeded.
            pingThread = ThreadHelper.Start(PingLoop);
        }

        /// <summary>
        /// An ApplicationException means the server rejected the version or sent an exception
        /// packet. It is reported and the connection is dropped. Any other failure, such as a
        /// timeout or an I/O error, leads to a reconnect attempt, and errors from that attempt are
        /// swallowed until the next pass.
        /// </summary>
        void PingLoop()
        {
            while (running)
            {
                lock (locker)
                {
                    try
                    {
                        ValidateProtocol();
                    }
                    catch (ApplicationException ex)
                    {
                        FrameworkApplication.CurrentApp.HandleException(ex);
                        Disconnect();
                    }
                    catch
                    {
                        try
                        {
                            App.IsLoading = true;
                            Disconnect();
                            Connect();
                            App.IsLoading = false;
                        }
                        catch { }
                    }
                }
                // The sleep is outside the lock, so Send and Authorize can take the connection
                // between pings.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Sends the user name and then the password as a Login packet. The reply body is ignored.
        /// A rejected login arrives as a server Exception packet, which Receive turns into an
        /// ApplicationException.
        /// </summary>
        public void Authorize(String userName, String password)
        {
            lock (locker)
            {
                var packetWriter = new PacketWriter();
                packetWriter.Write((String) userName);
                packetWriter.Write((String) password);
                Send(ClientPacketType.Login, packetWriter);
                Receive();
            }
        }

        /// <summary>
        /// Server-reported ApplicationExceptions pass through unchanged. Any other failure, such as
        /// a socket error or a missing writer after a disconnect, is rethrown as a localized
        /// "NoConnectionToServer" ApplicationException.
        /// </summary>
        public PacketReader Send(PacketWriter packet)
        {
            try
            {
                lock (locker)
                {
                    Send(ClientPacketType.UserPacket, packet);
                    return Receive();
                }
            }
            catch (ApplicationException)
            {
                throw;
            }
            catch
            {
                throw new ApplicationException(Translate.String("NoConnectionToServer"));
            }
        }

        #endregion // Public Members

        /// <summary>
        /// Sends the terminal's protocol numbers, major 2 and minor 2. The reply is a version
        /// string, optionally followed by the server's major and minor numbers as Int32 values.
        /// </summary>
        void ValidateProtocol()
        {
            var writer = new PacketWriter();
            writer.Write(2);
            writer.Write(2);
            Send(ClientPacketType.ValidateProtocol, writer);

            var reader = Receive();
            var version = reader.ReadString();

            // A reply that ends right after the version string carries no protocol numbers, and is
            // treated as an incompatible server.
            if (reader.BaseStream.Position == reader.BaseStream.Length)
            {
                throw new ApplicationException(String.Format("Incompatible server version - server: {0} terminal: {1}", version, FrameworkApplication.FullVersion));
            }
            else
            {
                var serverProtMajor = reader.ReadInt32();
                var serverProtMinor = reader.ReadInt32();

                if (!RemoteProtocol.IsCompatible(2, serverProtMajor, 2, serverProtMinor))
                    throw new ApplicationException(String.Format("Incompatible server protocol - server: {0} protocol {1}, terminal: {2} protocol {3}", version, serverProtMajor, FrameworkApplication.FullVersion, 2));
            }
        }

        /// <summary>
        /// The receive and send timeouts are set after connecting, so they limit reads and writes
        /// but not the connect call itself. A SocketException clears any partial state and is
        /// rethrown as a DoNotLogException.
        /// </summary>
        void Connect()
        {
            try
            {
                client = new TcpClient();
                client.Connect(endPoint);
                client.ReceiveTimeout = timeout;
                client.SendTimeout = timeout;

                var stream = client.GetStream();

                reader = new BinaryReader(stream);
                writer = new BinaryWriter(stream);
            }
            catch (SocketException ex)
            {
                Disconnect();
                throw new DoNotLogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Safe to call repeatedly. Fields are set to null so that later calls see that there is no
        /// connection.
        /// </summary>
        void Disconnect()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }

            if (reader != null)
            {
                reader.Dispose();
                reader = null;
            }

            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
        }

        /// <summary>
        /// Reads one frame. For example, a type followed by length 0 gives an empty payload without
        /// reading further. A frame of type Exception carries a message string, which is thrown as
        /// an ApplicationException.
        /// </summary>
        PacketReader Receive()
        {
            var type = (ServerPacketType) reader.ReadInt32();
            var length = reader.ReadInt32();

            var packetReader = new PacketReader(length == 0 ? new byte[0] : reader.ReadBytes(length));

            if (type == ServerPacketType.Exception)
            {
                throw new ApplicationException(packetReader.ReadString());
            }

            return packetReader;
        }

        /// <summary>
        /// GetBuffer can return more bytes than were written, so only the first stream.Length bytes
        /// are sent. The frame layout matches the one Receive expects.
        /// </summary>
        void Send(ClientPacketType type, PacketWriter packet)
        {
            var stream = packet.GetMemoryStream();
            writer.Write((Int32) type);
            writer.Write((Int32) stream.Length);
            writer.Write((Byte[]) stream.GetBuffer(), 0, (Int32) stream.Length);
        }

        /// <summary>
        /// Clearing running ends the ping loop after its current pass. Join can therefore wait up
        /// to about one second plus any validation in progress before the socket is closed.
        /// </summary>
        public void Dispose()
        {
            running = false;
            if (pingThread != null)
                pingThread.Join();
            Disconnect();
        }
    }
}
