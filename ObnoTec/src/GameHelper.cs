/*
 * Starts games. Scripted games open the in-app game screen, and old games run as a child process
 * from the Games2 folder. For each old-game launch, an outbound named pipe is created and a
 * handler is subscribed to the device's EmgReceived event. That handler encodes each pair of
 * readings into a 12-byte packet for the game, and the process exit handler unsubscribes it and
 * disposes the pipe. The game's standard output is read line by line, and JSON lines with a score
 * are saved as game sessions for the patient. Only one old-game process is tracked: starting
 * another kills the previous one.
 */
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models.Sessions;
using ObnoTec.ViewModels;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ObnoTec
{
    public class GameHelper
    {
        /// <summary>
        /// The one tracked old-game process, killed and replaced under locker on each launch.
        /// </summary>
        private static Process process;
        private static Object locker = new Object();

        public static void StartGame(Game game, Models.Patient patient)
        {
            if (game.Old)
            {
                StartOldGame(game.File, patient);
            }
            else
            {
                Show.Screen(new GameViewModel(game));
            }
        }

        public static void StartOldGame(string game, Models.Patient patient, bool startInFullscreen = false)
        {
            try
            {
                lock (locker)
                {
                    try
                    {
                        // Errors from killing the previous process, for example because it already
                        // exited, are swallowed so the new launch goes ahead.
                        if (process != null)
                            process.Kill();
                    }
                    catch
                    {
                    }

                    process = new Process();
                }

                // The UI culture's native name is the language argument given to the game.
                string language = System.Globalization.CultureInfo.CurrentUICulture.NativeName;
                string patientName = patient != null ? patient.FullName : Translate.String("PatientName");

                // The tick count makes the pipe name differ on each launch, e.g. pipe_emg_123 for
                // 123 ticks.
                string pipeName = "pipe_emg_" + DateTime.Now.Ticks;
                var pipe = CreatePipe(pipeName);
                var action = CreatePacketHandler(pipe);

                // Subscribed before the process starts; packets are skipped until the game
                // connects, because the handler checks IsConnected.
                App.DeviceManager.Device.EmgReceived += action;

                // Without this, Exited would never be raised and the EMG handler and pipe would
                // stay alive.
                process.EnableRaisingEvents = true;
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "Games2\\" + game,
                    WorkingDirectory = Path.Combine(App.BasePath, "Games2"),
                    Arguments = $"\\\\.\\pipe\\{pipeName} \"{language}\" \"{patientName}\"{(startInFullscreen ? " -f" : "")}",
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                // Ties the EMG subscription and the pipe to the process lifetime; killing a game
                // on the next launch also runs this cleanup.
                process.Exited += (object sender, EventArgs e) =>
                {
                    App.DeviceManager.Device.EmgReceived -= action;
                    pipe.Dispose();
                };
                // e.Data is null at the end of the stream, which ParseLine ignores.
                process.OutputDataReceived += (s, e) =>
                {
                    ParseLine(game, patient, e.Data);
                };
                try
                {
                    process.Start();
                }
                catch
                {
                    App.DeviceManager.Device.EmgReceived -= action;
                    pipe.Dispose();
                    throw;
                }
                // Asynchronous line reading needs RedirectStandardOutput set and must begin after
                // Start.
                process.BeginOutputReadLine();
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with the game file name, keeping the cause as the inner
                // exception.
                throw new Exception($"Failed to start game: {game}", ex);
            }
        }

        /// <summary>
        /// Creates an outbound-only, byte-mode server pipe allowing up to 100 instances, with an
        /// ACL giving the world SID data and attribute access. It returns right away while the
        /// connection is awaited asynchronously.
        /// </summary>
        private static PipeStream CreatePipe(string pipeName)
        {
            var pipeSecurity = new PipeSecurity();
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var rule = new PipeAccessRule(everyoneSid, PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(rule);

            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 100, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, pipeSecurity);
            pipe.BeginWaitForConnection(new AsyncCallback((IAsyncResult ar) =>
            {
                try
                {
                    pipe.EndWaitForConnection(ar);
                }
                catch
                {
                    // client may not connect to pipe
                }
            }), null);
            return pipe;
        }

        private static Action<DateTime, double, double> CreatePacketHandler(PipeStream pipe)
        {
            // One buffer per handler is reused for every packet; only bytes 1, 3 to 6 and 11 are
            // written, so all other bytes stay zero.
            byte[] buffer = new byte[12];
            return new Action<DateTime, double, double>((time, emg1, emg2) =>
            {
                try
                {
                    if (pipe.IsConnected)
                    {
                        // Readings are scaled by 10 and cut to 16 bits, so only the range 0 to
                        // 6553.5 fits, e.g. 12.34 becomes 123.
                        ushort emg1a = (ushort)(emg1 * 10);
                        ushort emg2a = (ushort)(emg2 * 10);

                        buffer[1] = 1;
                        buffer[3] = (byte)(emg1a & 0b0000000011111111);
                        // Each high byte is stored plus one: for 123 (0x007B), byte 3 is 0x7B and
                        // byte 4 is 1; a high byte of 0xFF wraps to 0.
                        buffer[4] = (byte)(((emg1a & 0b1111111100000000) >> 8) + 1);
                        buffer[5] = (byte)(emg2a & 0b0000000011111111);
                        buffer[6] = (byte)(((emg2a & 0b1111111100000000) >> 8) + 1);
                        // The last byte holds the parity that ProtocolHelper.GetParity computes
                        // over the buffer from index 0.
                        buffer[11] = ProtocolHelper.GetParity(buffer, 0);

                        // Blocks the EmgReceived caller until the game has read the previous
                        // packet; write failures such as a broken pipe are swallowed.
                        pipe.WaitForPipeDrain();
                        pipe.Write(buffer, 0, buffer.Length);
                        pipe.Flush();
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Runs on the output-reading thread. Lines that don't start with "{" are skipped as
        /// non-JSON. A session is saved only with a patient and a non-null Score, and malformed
        /// JSON is ignored. The stored Game is the executable file name, e.g. "snake.exe", not the
        /// Game id.
        /// </summary>
        public static void ParseLine(string game, Models.Patient patient, string line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("{") == false)
                return;

            try
            {
                var session = JsonConvert.DeserializeObject<GameSession>(line);
                if (patient != null && session.Score != null)
                {
                    var repo = Repository.Get<IGameSessionRepository>();
                    session.PatientId = patient.Id;
                    session.TherapistId = App.User.Id;
                    session.Device = App.DeviceManager.Device.Name;
                    session.Date = DateTime.Now;
                    // The session number comes from the repository per patient, so it is read just
                    // before Add.
                    session.Number = repo.GetNextSessionNumber(patient.Id);
                    session.Game = game;
                    // The unit is set only when the device is in pressure mode on channel A;
                    // otherwise it keeps whatever the JSON held.
                    if (App.Device.IsPressureModeOfSimplexProOnChannelA) session.Unit = "mmHg";
                    repo.Add(session);

                    App.RefreshActivePatientGameSessions();
                }
            }
            catch (Exception ex)
            {
                // ignored
            }
		}
	}
}
