/*
 * Bridges device data to local subscribers over NetMQ. Raw packets, connection-state changes and
 * device addresses from three in-process channels are published on a loopback PUB socket, each
 * under its own topic. Commands come in on a second port, equal to the publisher port plus 1000.
 * An XSUB/XPUB forwarder relays them to an internal port, where a subscriber turns "SYNC" into a
 * write on the sync-request channel. Start launches these loops in the background and returns
 * immediately.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NetMQ;
using NetMQ.Sockets;

namespace ObnoTec
{
    public class ZmqCommProxy
    {
        private readonly ChannelReader<byte[]> _packetsChannel;
        private readonly ChannelReader<bool> _connectionStateChannel;
        private readonly ChannelReader<string> _deviceAddressChannel;
        private readonly ChannelWriter<bool> _syncRequestChannel;
        private readonly CancellationToken _token;
        private readonly int _publisherPort;
        private readonly int _commandPort;
        private readonly int _internalProxyPort;

        public int PublisherPort => _publisherPort;

        public ZmqCommProxy(ChannelReader<byte[]> packetsChannel,
                            ChannelReader<bool> connectionStateChannel,
                            ChannelReader<string> deviceAddressChannel,
                            ChannelWriter<bool> syncRequestChannel,
                            int? publisherPort = default(int?),
                            CancellationToken token = default(CancellationToken))
        {
            _packetsChannel = packetsChannel;
            _connectionStateChannel = connectionStateChannel;
            _deviceAddressChannel = deviceAddressChannel;
            _syncRequestChannel = syncRequestChannel;
            _token = token;

            // With no positive configured port, a free one is chosen no higher than 64535, which
            // keeps the command port at or below 65535. For example, a publisher port of 50000
            // gives a command port of 51000.
            _publisherPort = (publisherPort.HasValue && publisherPort.Value > 0)
                ? publisherPort.Value
                : FindFreePort(64535);

            _commandPort = _publisherPort + 1000;

            // Only a configured port can exceed this limit. For example, a publisher port of 65000
            // would give a command port of 66000, which throws here.
            if (_commandPort > 65535)
                throw new InvalidOperationException(
                    $"ZMQ command port {_commandPort} exceeds valid range (publisher port {_publisherPort} + 1000). " +
                    "Set ZmqPublisherPort in Config.xml to a value below 64536.");

            // The internal forwarder port is picked from the full range 49152 to 65535, separately
            // from the publisher port.
            _internalProxyPort = FindFreePort();
        }

        /// <summary>
        /// Scans the dynamic port range starting at a random offset and wrapping around. A port
        /// counts as free if a loopback listener can start on it. Example: maxPort 64535 gives
        /// portCount 15384. With startOffset 100, the first port tried is 49252; after 64535 the
        /// scan wraps to 49152 and continues.
        /// </summary>
        private static int FindFreePort(int maxPort = 65535)
        {
            if (maxPort < 49152)
                throw new ArgumentOutOfRangeException(nameof(maxPort), $"maxPort must be at least {49152}.");

            int portCount = maxPort - 49152 + 1;
            var random = new Random();
            int startOffset = random.Next(portCount);

            for (int i = 0; i < portCount; i++)
            {
                int port = 49152 + (startOffset + i) % portCount;
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException)
                {
                    continue;
                }
            }

            throw new InvalidOperationException(
                $"Could not find a free port in range {49152}-{maxPort}.");
        }

        /// <summary>
        /// Returns immediately. The publisher and command loops keep running on pool threads until
        /// the token is cancelled or a source channel closes.
        /// </summary>
        public void Start()
        {
            var publisherTask = Task.Run(() => PublisherWork());
            var subscriberTask = Task.Run(() => CommandSubscriberWork());
        }

        /// <summary>
        /// Each pass waits until any of the three channels has data, then publishes at most one
        /// item from each channel that is ready.
        /// </summary>
        private async Task PublisherWork()
        {
            using (var socket = new PublisherSocket())
            {
                socket.Bind($"tcp://127.0.0.1:{_publisherPort}");
                              
                while (!_token.IsCancellationRequested)
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_token);

                    var packetsTask = _packetsChannel.WaitToReadAsync(cts.Token).AsTask();
                    var connectionStateTask = _connectionStateChannel.WaitToReadAsync(cts.Token).AsTask();
                    var deviceAddressTask = _deviceAddressChannel.WaitToReadAsync(cts.Token).AsTask();

                    await Task.WhenAny(packetsTask, connectionStateTask, deviceAddressTask).ConfigureAwait(false);

                    // Cancelling the linked source ends the waits still pending on the other
                    // channels. Each pass creates a new linked source for the next set of waits.
                    cts.Cancel();

                    // A wait that was cancelled is skipped. Several waits may finish together, so
                    // each one is checked separately. A false result means the channel was
                    // completed, which ends the publisher with an exception.
                    if (packetsTask.IsCompleted && !packetsTask.IsCanceled)
                    {
                        if (!packetsTask.Result)
                            throw new InvalidOperationException("Packets channel is closed.");

                        // Sent as two frames, topic "raw" then the packet bytes, so subscribers
                        // can filter by topic.
                        if (_packetsChannel.TryRead(out var packet))                        
                            socket.SendMoreFrame("raw").SendFrame(packet);
                        
                    }

                    if (connectionStateTask.IsCompleted && !connectionStateTask.IsCanceled)
                    {
                        if (!connectionStateTask.Result)
                            throw new InvalidOperationException("Connection state channel is closed.");

                        // The connection state is sent as the text "True" or "False".
                        if (_connectionStateChannel.TryRead(out var stateUpdate))                        
                            socket.SendMoreFrame("device/connected").SendFrame(stateUpdate.ToString());                                         
                    }

                    if(deviceAddressTask.IsCompleted && !deviceAddressTask.IsCanceled)
                    {
                        if(!deviceAddressTask.Result)
                            throw new InvalidOperationException("Device address channel is closed.");

                        if (_deviceAddressChannel.TryRead(out var addressUpdate))
                            socket.SendMoreFrame("device/address").SendFrame(addressUpdate);
                    }
                }
            }
        }

        /// <summary>
        /// Runs two tasks. The first is a forwarder whose XSUB side is bound to the command port
        /// for external publishers and whose XPUB side is bound to the internal port. The second is
        /// the command loop, which subscribes to the internal port.
        /// </summary>
        private void CommandSubscriberWork()
        {
            var proxyTask = Task.Run(() =>
            {
                try
                {
                    using var frontend = new XSubscriberSocket();
                    using var backend = new XPublisherSocket();

                    frontend.Bind($"tcp://127.0.0.1:{_commandPort}");
                    backend.Bind($"tcp://127.0.0.1:{_internalProxyPort}");

                    
                    using var poller = new NetMQPoller { frontend, backend };
                    var proxy = new Proxy(frontend, backend, null, poller);
                    // The poller blocks this task's thread while it forwards messages between the
                    // two sockets, until the token is cancelled.
                    proxy.Start(); 
                    using (_token.Register(() => poller.Stop()))
                        poller.Run();
                }
                catch (Exception)
                {
                    throw;
                }
            });

            var handleLoopTask = Task.Run(() =>
            {
                // The NetMQ runtime is needed by the async receive inside HandleCommandsAsync, and
                // Run blocks until that method finishes.
                using var runtime = new NetMQRuntime();
                runtime.Run(HandleCommandsAsync());
            });
        }

        /// <summary>
        /// Receives messages whose topic begins with "command". The second frame is the command
        /// name. For example, the frames ["command", "SYNC"] write true to the sync-request
        /// channel, and other command names are ignored.
        /// </summary>
        private async Task HandleCommandsAsync()
        {
            try
            {
                using (var subscriberSocket = new SubscriberSocket())
                {
                    subscriberSocket.Connect($"tcp://127.0.0.1:{_internalProxyPort}");
                    subscriberSocket.Subscribe("command");

                    while (!_token.IsCancellationRequested)
                    {
                        var frames = await subscriberSocket.ReceiveMultipartMessageAsync(4, _token);
                        if (frames.FrameCount < 2)
                            continue;
                        var commandType = frames[1].ConvertToString();

                        if (commandType == "SYNC")
                            await _syncRequestChannel.WriteAsync(true, _token);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
