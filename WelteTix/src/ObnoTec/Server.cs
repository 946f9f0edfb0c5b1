/*
 * Serves the ObnoTec database to remote ObnoTec installations (ProxyManager). Start opens the
 * database, creating it when missing, and listens on all IPv4 addresses; each connection gets its
 * own thread. Every request is one frame (Int32 type, Int32 length, payload) and gets one frame
 * back: the protocol check answers with the server version and protocol numbers, a login checks
 * the user, and a user packet runs one PacketHandler action. All database work runs under one
 * lock, as the repositories share a single connection. An error is answered with an Exception
 * frame carrying its message. Stop closes the listener, every client and the database.
 * Nothing here touches WPF, so the Windows service can run it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ObnoTec.Data;
using ObnoTec.Models;
using ObnoTec.Repositories;

namespace ObnoTec
{
    public class Server
    {
        private readonly object locker = new object();
        private readonly List<Client> clients = new List<Client>();
        private readonly PacketHandler packetHandler = new PacketHandler();
        private readonly string databaseFile;
        private UserRepository userRepository;
        private TcpListener listener;

        /// <summary>Raised on the UI thread when a client connects.</summary>
        public event Handler<Client> ClientConnected;

        /// <summary>Raised on the UI thread when a client disconnects or the server stops.</summary>
        public event Handler<Client> ClientDisconnected;

        public Server() : this(WelteTix.Program.DatabaseFile)
        {
        }

        public Server(string databaseFile)
        {
            this.databaseFile = databaseFile;
        }

        /// <summary>Major.Minor.Build of WelteTix, as FrameworkApplication.FullVersion gives it.</summary>
        public static string Version
        {
            get
            {
                var v = typeof(Server).Assembly.GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        public void Start(int port)
        {
            lock (locker)
            {
                if (!File.Exists(databaseFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(databaseFile));
                    // WelteTix serves ObnoTec; RalveTro never uses a remote database.
                    Database.CreateNewDatabase(databaseFile, SecureConfigurationManager.DatabasePassword, false);
                }

                Database.Instance = DatabaseHelper.TryOpenDatabaseWithFallback(databaseFile);
                try
                {
                    DatabaseHelper.CheckDatabaseVersion(Database.Instance);
                    Database.Instance.CheckDatabaseIntegrity();
                    packetHandler.Initialize();
                    userRepository = new UserRepository();

                    listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                }
                catch
                {
                    listener = null;
                    CloseDatabase();
                    throw;
                }
            }
            var acceptingListener = listener;
            ThreadHelper.Start(() => AcceptLoop(acceptingListener), name: "Server");
        }

        public void Stop()
        {
            Client[] stopped;
            lock (clients)
            {
                listener?.Stop();
                listener = null;
                stopped = clients.ToArray();
                clients.Clear();
            }
            foreach (var client in stopped)
            {
                client.TcpClient.Close();
                RaiseDisconnected(client);
            }
            lock (locker)
            {
                CloseDatabase();
            }
        }

        private void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = new Client(listener.AcceptTcpClient());
                    lock (clients)
                    {
                        if (this.listener != listener)
                        {
                            client.TcpClient.Close();
                            return;
                        }
                        clients.Add(client);
                    }
                    Execute.OnUIThread(() => ClientConnected?.Invoke(this, Args.Create(client)));
                    ThreadHelper.Start(() => Serve(client), name: "Client " + client.Address);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(Client client)
        {
            try
            {
                var stream = client.TcpClient.GetStream();
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);
                while (true)
                {
                    var type = (ClientPacketType)reader.ReadInt32();
                    var length = reader.ReadInt32();
                    var request = new PacketReader(length == 0 ? new byte[0] : reader.ReadBytes(length));

                    var reply = new PacketWriter();
                    ServerPacketType replyType;
                    try
                    {
                        replyType = Handle(client, type, request, reply);
                    }
                    catch (Exception ex)
                    {
                        reply = new PacketWriter();
                        reply.Write(ex.Message);
                        replyType = ServerPacketType.Exception;
                    }

                    var replyStream = reply.GetMemoryStream();
                    writer.Write((int)replyType);
                    writer.Write((int)replyStream.Length);
                    writer.Write(replyStream.GetBuffer(), 0, (int)replyStream.Length);
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                // the client went away or the server stopped
            }
            finally
            {
                client.TcpClient.Close();
                bool removed;
                lock (clients)
                {
                    removed = clients.Remove(client);
                }
                if (removed)
                {
                    RaiseDisconnected(client);
                }
            }
        }

        private ServerPacketType Handle(Client client, ClientPacketType type, PacketReader request, PacketWriter reply)
        {
            switch (type)
            {
                case ClientPacketType.ValidateProtocol:
                    var clientProtocol = request.ReadInt32();
                    var clientMinServerProtocol = request.ReadInt32();
                    if (!RemoteProtocol.IsCompatible(RemoteProtocol.ProtocolVersion, clientProtocol, RemoteProtocol.MinSupportedClientProtocolVersion, clientMinServerProtocol))
                    {
                        throw new ApplicationException(string.Format("Incompatible terminal protocol - server: {0} protocol {1}, terminal protocol {2}", Version, RemoteProtocol.ProtocolVersion, clientProtocol));
                    }
                    reply.Write(Version);
                    reply.Write(RemoteProtocol.ProtocolVersion);
                    reply.Write(RemoteProtocol.MinSupportedClientProtocolVersion);
                    return ServerPacketType.Ping;

                case ClientPacketType.Login:
                    var login = request.ReadString();
                    var password = request.ReadString();
                    User user;
                    lock (locker)
                    {
                        user = userRepository.GetByLogin(login);
                    }
                    if (user == null || !IsPasswordValid(user, password))
                    {
                        throw new ApplicationException("Incorrect user name or password.");
                    }
                    client.Login = user.Login;
                    return ServerPacketType.Success;

                case ClientPacketType.UserPacket:
                    var action = request.ReadString();
                    lock (locker)
                    {
                        packetHandler.Handle(action, request, reply);
                    }
                    return ServerPacketType.Success;

                default:
                    throw new ApplicationException("Unknown packet type: " + (int)type);
            }
        }

        /// <summary>The check LoginViewModel makes: the PBKDF2 hash when present, else the legacy hash.</summary>
        private static bool IsPasswordValid(User user, string password)
        {
            if (!string.IsNullOrEmpty(user.PasswordPbkdf2))
            {
                return PasswordHelper.VerifyPasswordPBKDF2(password, user.PasswordPbkdf2);
            }
            return user.Password == PasswordHelper.HashPassword(password);
        }

        private void RaiseDisconnected(Client client)
        {
            Execute.OnUIThread(() => ClientDisconnected?.Invoke(this, Args.Create(client)));
        }

        private static void CloseDatabase()
        {
            if (Database.Instance != null)
            {
                Database.Instance.Dispose();
                Database.Instance = null;
            }
            // pooled connections would keep the file open for backup, restore and migration
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }
    }
}
