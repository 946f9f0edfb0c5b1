/*
 * Hosts a game drawn onto a fixed 960x720 interop surface and forwards input to it through a
 * FluiContext. Pointer positions arrive as fractions and are scaled to surface pixels. EMG
 * readings are written into the script's device table and also pushed as events. Result lines from
 * the game are parsed as JSON: a scored session is stamped and stored for the active patient, and
 * any storage payload is added once and then updated. Deactivate stops the context and detaches
 * the EMG handler, and Dispose also releases the surface.
 */
using System;
using System.Globalization;

using ObnoTec.Framework;
using ObnoTec.Models.Sessions;
using ObnoTec.Controls;
using ObnoTec.Models;

using Newtonsoft.Json;


using System.Windows.Interop;
using System.Windows;

namespace ObnoTec.ViewModels
{
    public class GameViewModel : StackableScreenViewModel, IDisposable
    {
        public InteropBitmap Source
        {
            get { return surface.Source; }
        }
        /// <summary>
        /// Game surface size in pixels, which pointer fractions are multiplied by: a click at (0.5,
        /// 0.25) becomes (480, 180).
        /// </summary>
        const int w = 960;
        const int h = 720;

        Game game;
        FluiContext flui = new FluiContext();
        IGameSessionRepository sessionRepo = Repository.Get<IGameSessionRepository>();
        IGameStorageRepository storageRepo = Repository.Get<IGameStorageRepository>();
        InteropSurface surface;
        /// <summary>
        /// Stays null until the first storage payload arrives, which makes ParseLine choose Add
        /// over Update.
        /// </summary>
        GameStorage storage;

        public string Name
        {
            get { return game.Name; }
        }

        public GameViewModel(Game game) : base()
        {
            this.game = game;
            surface = new InteropSurface(w, h);

        }

        /// <summary>
        /// Loads the patient's saved game state, starts the script engine on the surface with the
        /// game's script (from the Games folder beside the program) and feeds it the device.
        /// </summary>
        public override void Activate()
        {
            if (App.Patient != null)
                storage = storageRepo.GetByGameAndPatient(game.Id, App.Patient.Id);
            flui.OnLine += ParseLine;
            flui.SetLanguage(App.Options.Language);
            flui.Init(w, h, surface);
            flui.Load(game.File, System.IO.Path.Combine(App.BasePath, "Games"));
            if (storage != null)
                flui.PushEvent("storage", storage.Storage);
            App.Device.EmgReceived += Device_EmgReceived;
            App.Device.PropertyChanged += Device_PropertyChanged;
            flui.Start();
        }

        public override void Deactivate()
        {
            flui.Stop();
            flui.OnLine -= ParseLine;
            App.Device.EmgReceived -= Device_EmgReceived;
            App.Device.PropertyChanged -= Device_PropertyChanged;
        }

        void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(App.Device.IsPumpActive))
                Device_PumpActivity(App.Device.IsPumpActive);
        }

        public void MouseDown(double x, double y)
        {
            // Coordinates are truncated, not rounded: 0.9999 * 960 = 959.9 becomes 959.
            flui.PushEvent("mouseDown", new { x = (int)(x * w), y = (int)(y * h) });
        }

        public void MouseUp(double x, double y)
        {
            flui.PushEvent("mouseUp", new { x = (int)(x * w), y = (int)(y * h) });
        }

        public void MouseMove(double x, double y)
        {
            flui.PushEvent("mouseMove", new { x = (int)(x * w), y = (int)(y * h) });
        }

        void Device_EmgReceived(DateTime time, double channel1, double channel2)
        {
            // Readings are dropped while the pump is running.
            if (!App.Device.IsPumpActive)
            {
                // InvariantCulture writes 0.5 as 0.5 and not 0,5, because a comma would break the
                // script statement. Doubled braces produce literal braces.
                var flu = string.Format(CultureInfo.InvariantCulture, "device = {{ emg = {0}, emg2 = {1} }}", channel1, channel2);
                flui.Exec(flu);
                flui.PushEvent("emg", channel1);
            }
        }

        void Device_PumpActivity(bool isActive)
        {
            flui.PushEvent("pump", isActive);
        }

        void ParseLine(string line)
        {
            // Only lines that begin with an opening brace are treated as results; all others are
            // skipped.
            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("{"))
                return;
            try
            {
                var data = JsonConvert.DeserializeObject<GameResult>(line);
                var session = data.Session;
                var patient = App.Patient;
                // A session is saved only when there is an active patient and a score. Its number
                // is taken from the repository before Add.
                if (patient != null && session != null && session.Score != null)
                {
                    session.PatientId = patient.Id;
                    session.TherapistId = App.User.Id;
                    session.Device = App.DeviceManager.Device.Name;
                    session.Date = DateTime.Now;
                    session.Number = sessionRepo.GetNextSessionNumber(patient.Id);
                    session.Game = game.Id;
                    sessionRepo.Add(session);

                    // Update patient in-memory to include the new session
                    App.RefreshActivePatientGameSessions();
                }
                if (patient != null && data.Storage != null)
                {
                    // The first payload creates and adds a record; later payloads overwrite that
                    // same record's Storage and update it.
                    if (storage == null)
                    {
                        storage = new GameStorage
                        {
                            Game = game.Id,
                            PatientId = patient.Id,
                            Storage = data.Storage
                        };
                        storageRepo.Add(storage);
                    }
                    else
                    {
                        storage.Storage = data.Storage;
                        storageRepo.Update(storage);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Game result could not be saved: {0}", ex);
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs whatever the flag says. Setting surface to null makes a second call skip it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            flui.Stop();
            if (surface != null)
            {
                surface.Dispose();
                surface = null;
            }
        }
        #endregion
    }
}
