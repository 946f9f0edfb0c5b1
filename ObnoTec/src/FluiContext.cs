/*
 * Runs the Flui script engine on its own background thread and connects it to WPF. Init registers
 * the engine callbacks: each rendered frame is copied and drawn onto an InteropSurface on the UI
 * thread, printed lines are raised as OnLine on the UI thread, and every panic gets the answer
 * true. While the loop is stopped, Load and Exec call the engine directly on the caller's thread.
 * While it runs, they are queued, so only the worker thread touches the engine, and PushEvent
 * always queues. Start launches the loop, which drains the queue and then steps the engine each
 * pass; Stop ends it, joins, runs one last step and releases the engine.
 */
using Flui;
using ObnoTec.Controls;
using System;
using System.Drawing;
using System.Collections.Concurrent;
using System.Threading;

namespace ObnoTec
{
    class FluiContext
    {
        /// <summary>
        /// Raised on the UI thread with each line the script prints, and only while a handler is
        /// attached at the time of printing.
        /// </summary>
        public event Action<string> OnLine;
        /// <summary>
        /// Raised on the UI thread whenever FluiScript.Process returns false; the loop keeps
        /// running afterwards, so this can fire again on later passes until Stop is called.
        /// </summary>
        public event Action OnQuit;

        private Thread thread;
        /// <summary>
        /// Volatile so the worker loop sees the change Stop makes from another thread and leaves
        /// its while loop.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Filled from any thread and drained only by Process, so work submitted while running
        /// keeps its order and runs on the worker thread.
        /// </summary>
        private ConcurrentQueue<FluiEvent> events = new ConcurrentQueue<FluiEvent>();
        /// <summary>
        /// Read at every load; a null or empty value selects the Load overload without a language.
        /// </summary>
        private string language;

        public void SetLanguage(string language)
        {
            this.language = language;
        }

        public void Init(int width, int height, InteropSurface surface)
        {
            FluiScript.SetFontsPath("../fonts");
            FluiScript.Init(width, height);

            // Null frames are skipped, as are frames with a zero or negative side or a side over
            // 4096 pixels.
            FluiScript.SetUpdateCallback((Bitmap bitmap) =>
            {
                if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0 || bitmap.Width > 4096 || bitmap.Height > 4096)
                {
                    return;
                }

                try
                {
                    // The copy is made on the engine's thread before the hop, so the UI thread
                    // draws from a bitmap owned by this callback; the UI action disposes it in
                    // finally whether or not drawing succeeds.
                    Bitmap clone = new Bitmap(bitmap.Width, bitmap.Height);
                    using (Graphics g = Graphics.FromImage(clone))
                        g.DrawImage(bitmap, 0, 0);

                    Execute.OnUIThread(() =>
                    {
                        try
                        {
                            using (Graphics g = Graphics.FromImage(surface.Bitmap))
                                g.DrawImage(clone, 0, 0);
                            // Drawing into the bitmap alone does not refresh the screen;
                            // invalidating the source makes WPF show the new pixels.
                            surface.Source.Invalidate();
                        }
                        catch (Exception exc)
                        {
                        }
                        finally
                        {
                            clone.Dispose();
                        }
                    });
                }
                catch (ArgumentException exc)
                {
                }
                catch (OutOfMemoryException exc)
                {
                }
            });

            FluiScript.SetPrintCallback((msg) =>
            {
                if (OnLine != null)
                {
                    Execute.OnUIThread(() => { var handler = OnLine; if (handler != null) handler(msg); });
                }
            });

            FluiScript.SetPanicCallback((msg) =>
            {
                return true;
            });
        }



        /// <summary>
        /// When the loop runs, the load goes into the queue under the reserved name "&lt;LOAD&gt;"
        /// and runs in order with earlier queued work; otherwise it loads at once on the caller's
        /// thread.
        /// </summary>
        public void Load(string path, string directory)
        {
            if (running)
            {
                events.Enqueue(new FluiEvent { Name = "<LOAD>", Args = path, Args2 = directory });
            }
            else
            {
                FluiScriptLoad(path, directory, language);
            }
        }

        /// <summary>
        /// Same routing as Load, with the reserved queue name "&lt;EXEC&gt;".
        /// </summary>
        public void Exec(string code)
        {
            if (running)
            {
                events.Enqueue(new FluiEvent { Name = "<EXEC>", Args = code });
            }
            else
            {
                FluiScript.Exec(code);
            }
        }

        /// <summary>
        /// Calling Start twice has no effect; the flag is set before the thread starts, so the
        /// loop's first check already passes.
        /// </summary>
        public void Start()
        {
            if (running == false)
            {
                running = true;
                thread = ThreadHelper.Start(Process, null, "Flui", ThreadPriority.Normal);
            }
        }

        private void Process()
        {
            while (running)
            {
                FluiEvent e;
                // Names "<LOAD>" and "<EXEC>" are reserved: an event pushed under either name
                // would be treated as a load or an exec, and its Args would be cast to string.
                while (events.TryDequeue(out e))
                {
                    if (e.Name == "<LOAD>")
                    {
                        FluiScriptLoad((string) e.Args, (string)e.Args2, language);
                    }
                    else if (e.Name == "<EXEC>")
                    {
                        FluiScript.Exec((string)e.Args);
                    }
                    else
                    {
                        FluiScript.PushEvent(e.Name, e.Args);
                    }
                }
                // The engine is stepped once per pass, after all queued work has been handed over.
                if (!FluiScript.Process())
                {
                    if (OnQuit != null)
                    {
                        Execute.OnUIThread(() => { var handler = OnQuit; if (handler != null) handler(); });
                    }
                }
            }
        }

        /// <summary>
        /// Clears the flag, waits for the current pass to finish, then runs a final step and
        /// releases the engine on the caller's thread; items left in the queue stay there for a
        /// later Start.
        /// </summary>
        public void Stop()
        {
            if (running == true)
            {
                running = false;
                thread.Join();
                thread = null;
                FluiScript.Process();
                FluiScript.Release();
            }
        }

        private class FluiEvent
        {
            public string Name { get; set; }
            public object Args { get; set; }
            public object Args2 { get; set; }
        }

        /// <summary>
        /// Events can be queued before Start, but they are only delivered once the loop is running.
        /// </summary>
        public void PushEvent(string name, object args)
        {
            events.Enqueue(new FluiEvent { Name = name, Args = args });
        }

        /// <summary>
        /// Picks the Load overload by whether a language is set.
        /// </summary>
        private void FluiScriptLoad(string path, string directory, string language)
        {
            if (string.IsNullOrEmpty(language))
            {
                FluiScript.Load(path, directory);
            }
            else
            {
                FluiScript.Load(path, directory, language);
            }
        }
    }
}
