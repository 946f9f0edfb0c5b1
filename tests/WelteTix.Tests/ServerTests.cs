/*
 * Drives WelteTix's Server over loopback with a client that frames requests as ObnoTec's
 * ProxyManager does, on a real (encrypted) SQLite database in a temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using ObnoTec;
using ObnoTec.Data;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using Xunit;

namespace WelteTix.Tests
{
    /// <summary>
    /// Each test gets its own server on a free loopback port, with a database file in a fresh
    /// temporary folder; Dispose stops the server before deleting that folder.
    /// </summary>
    public sealed class ServerTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "WelteTixTests-" + Guid.NewGuid().ToString("N"));
        readonly Server server;
        readonly int port;
        /// <summary>
        /// Holds a "+" or "-" followed by the client address for each connect and disconnect. The
        /// handlers run on server threads, so they lock the list.
        /// </summary>
        readonly List<string> events = new List<string>();

        public ServerTests()
        {
            // The master key is put in the environment before the Server is built on its database
            // file.
            Environment.SetEnvironmentVariable(SecureConfigurationManager.MasterKeyEnvironmentVariableName, new string('7', 64));
            server = new Server(Path.Combine(folder, DatabaseHelper.DatabaseFileName));
            server.ClientConnected += (s, e) => { lock (events) events.Add("+" + e.Result.Address); };
            server.ClientDisconnected += (s, e) => { lock (events) events.Add("-" + e.Result.Address); };
            // Port 0 lets the operating system choose a free port. The probe is stopped at once so
            // the server can bind that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.Start(port);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(folder, true);
        }

        /// <summary>Frames requests and replies as ProxyManager.Send and Receive do.</summary>
        sealed class TestClient : IDisposable
        {
            readonly TcpClient tcp = new TcpClient();
            readonly BinaryReader reader;
            readonly BinaryWriter writer;

            public TestClient(int port)
            {
                tcp.Connect(IPAddress.Loopback, port);
                // After five seconds without a reply, ReadInt32 throws instead of leaving the test
                // hanging.
                tcp.ReceiveTimeout = 5000;
                reader = new BinaryReader(tcp.GetStream());
                writer = new BinaryWriter(tcp.GetStream());
            }

            /// <summary>
            /// A frame is the type as an int, the payload length as an int, then the payload; the
            /// reply has the same shape. GetBuffer can be longer than the stream, so only Length
            /// bytes are sent. An Exception reply carries its message as a string, which is raised
            /// as ApplicationException so the tests can assert failures.
            /// </summary>
            public PacketReader Send(ClientPacketType type, PacketWriter packet)
            {
                var stream = packet.GetMemoryStream();
                writer.Write((int)type);
                writer.Write((int)stream.Length);
                writer.Write(stream.GetBuffer(), 0, (int)stream.Length);
                var replyType = (ServerPacketType)reader.ReadInt32();
                var length = reader.ReadInt32();
                // A zero length skips the read, giving an empty payload.
                var packetReader = new PacketReader(length == 0 ? new byte[0] : reader.ReadBytes(length));
                if (replyType == ServerPacketType.Exception)
                    throw new ApplicationException(packetReader.ReadString());
                return packetReader;
            }

            /// <summary>
            /// A user packet starts with the action name, such as IPatientRepository.GetById,
            /// followed by whatever the callback writes.
            /// </summary>
            public PacketReader Action(string action, Action<PacketWriter> arguments = null)
            {
                var packet = new PacketWriter();
                packet.Write(action);
                arguments?.Invoke(packet);
                return Send(ClientPacketType.UserPacket, packet);
            }

            public void Login(string login, string password)
            {
                var packet = new PacketWriter();
                packet.Write(login);
                packet.Write(password);
                // The reply payload is ignored; a refused login shows up as the
                // ApplicationException from Send.
                Send(ClientPacketType.Login, packet);
            }

            public void Dispose() => tcp.Close();
        }

        /// <summary>
        /// Writes the version first, then the minimum server version, in the order of the
        /// parameters.
        /// </summary>
        static PacketWriter Protocol(int version, int minServerVersion)
        {
            var packet = new PacketWriter();
            packet.Write(version);
            packet.Write(minServerVersion);
            return packet;
        }

        [Fact]
        public void ProtocolCheckAnswersVersionAndProtocolNumbersAndRefusesAnOldClient()
        {
            using var client = new TestClient(port);
            var reply = client.Send(ClientPacketType.ValidateProtocol, Protocol(2, 2));
            // The reply holds the server version string and then two protocol numbers, which are
            // checked with IsCompatible against the client's 2 and 2. The position check proves
            // nothing else follows.
            Assert.Equal(Server.Version, reply.ReadString());
            Assert.True(RemoteProtocol.IsCompatible(2, reply.ReadInt32(), 2, reply.ReadInt32()));
            Assert.Equal(reply.BaseStream.Length, reply.BaseStream.Position);

            // A client at version 1 gets an Exception reply whose message contains Incompatible.
            var refused = Assert.Throws<ApplicationException>(() => client.Send(ClientPacketType.ValidateProtocol, Protocol(1, 1)));
            Assert.Contains("Incompatible", refused.Message);
        }

        [Fact]
        public void LoginChecksTheUsersPassword()
        {
            using var client = new TestClient(port);
            var user = new User { Login = "therapist", Name = "Therapist", IdNumber = "1", PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2("secret") };
            // The user is added through the action channel before any login; only a PBKDF2 hash of
            // the password is sent.
            client.Action("IUserRepository.Add", w => w.Write(user));

            // A wrong password and an unknown login are both refused.
            Assert.Throws<ApplicationException>(() => client.Login("therapist", "wrong"));
            Assert.Throws<ApplicationException>(() => client.Login("nobody", "secret"));
            client.Login("therapist", "secret");
        }

        [Fact]
        public void RepositoryRoundTripOfPatientSessionWithSamplesAndAttachment()
        {
            using var client = new TestClient(port);
            var patient = new Patient { PatientId = "42", FirstName = "Ann", Surname = "Lee", Sex = Sex.Female };
            // Add replies with the new row's Id as a 64-bit integer, which the later calls need.
            patient.Id = client.Action("IPatientRepository.Add", w => w.Write(patient)).ReadInt64();
            Assert.Equal("Ann", client.Action("IPatientRepository.GetById", w => w.Write(patient.Id)).ReadPatient().FirstName);

            var samples = new[] { new Sample { time = 10, value = 300 }, new Sample { time = 20, value = 310 } };
            var session = new OpenDisplaySession { PatientId = patient.Id, Date = DateTime.Today, Graph = new Graph { Channel1Emg = samples } };
            // The samples travel inside the session's Graph. The stored session comes back with a
            // GraphId, and the samples are read back through that Id.
            session.Id = client.Action("ISessionRepository.Add", w => w.Write(session)).ReadInt64();
            var reader = client.Action("ISessionRepository.GetAllForPatient", w => w.Write(patient.Id));
            var stored = Assert.IsType<OpenDisplaySession>(Assert.Single(reader.ReadArray(() => reader.ReadSession())));
            var graph = client.Action("IGraphRepository.GetById", w => w.Write(stored.GraphId)).ReadGraph();
            Assert.Equal(samples, graph.Channel1Emg);

            var attachment = new Attachment { SessionId = session.Id, Name = "notes.txt", Contents = new byte[] { 1, 2, 3 } };
            attachment.Id = client.Action("IAttachmentRepository.Add", w => w.Write(attachment)).ReadInt64();
            // GetContents takes the whole attachment as its argument, not only its Id.
            var contents = client.Action("IAttachmentRepository.GetContents", w => w.Write(attachment));
            Assert.Equal(attachment.Contents, contents.ReadByteArray());
            Assert.Equal(contents.BaseStream.Length, contents.BaseStream.Position);

            // what the client wrote is in the file: the server stops, starts again on it and serves it
            server.Stop();
            // Start is called again on the same port after Stop; a new connection is made for the
            // restarted server.
            server.Start(port);
            using var again = new TestClient(port);
            Assert.Equal("Ann", again.Action("IPatientRepository.GetById", w => w.Write(patient.Id)).ReadPatient().FirstName);
            Assert.Equal(attachment.Contents, again.Action("IAttachmentRepository.GetContents", w => w.Write(attachment)).ReadByteArray());
        }

        [Fact]
        public void UnknownActionIsAnsweredWithAFailureAndTheConnectionGoesOn()
        {
            using var client = new TestClient(port);
            // An unknown action fails only that request. The same connection then answers HasAny
            // with false, because this test's database has no users.
            Assert.Throws<ApplicationException>(() => client.Action("IPatientRepository.NoSuchAction"));
            Assert.False(client.Action("IUserRepository.HasAny").ReadBoolean());
        }

        [Fact]
        public void TwoClientsAreServedAtOnceAndReportedGoneOnStop()
        {
            using var first = new TestClient(port);
            using var second = new TestClient(port);
            // Twenty requests alternate between the two connections on worker threads. The lock
            // keeps each connection's frames from interleaving, while the two connections are
            // served at once.
            Parallel.For(0, 20, i =>
            {
                var client = i % 2 == 0 ? first : second;
                lock (client)
                    client.Action("IPatientRepository.GetAll");
            });
            // Each connection was reported once when it connected.
            Assert.Equal(2, events.Count(e => e.StartsWith("+")));

            server.Stop();
            // Both disconnects are already recorded when Stop returns, and the first connection no
            // longer answers.
            Assert.Equal(2, events.Count(e => e.StartsWith("-")));
            Assert.ThrowsAny<Exception>(() => first.Action("IPatientRepository.GetAll"));
        }
    }
}
