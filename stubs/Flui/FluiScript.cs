/*
 * Stand-in for the Flui script engine (not served by NuGet): the static calls ObnoTec's
 * FluiContext makes. It interprets no script: Load checks the script file, each Process step
 * hands the update callback a blank frame of the Init size, paced at about 60 frames a second.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace Flui
{
    public static class FluiScript
    {
        private static Bitmap frame;
        private static Action<Bitmap> updateCallback;
        private static Func<string, bool> panicCallback;

        public static void SetFontsPath(string path)
        {
        }

        public static void Init(int width, int height)
        {
            frame?.Dispose();
            frame = new Bitmap(Math.Max(width, 1), Math.Max(height, 1));
        }

        public static void SetUpdateCallback(Action<Bitmap> callback)
        {
            updateCallback = callback;
        }

        public static void SetPrintCallback(Action<string> callback)
        {
        }

        public static void SetPanicCallback(Func<string, bool> callback)
        {
            panicCallback = callback;
        }

        public static void Load(string path, string directory)
        {
            Load(path, directory, null);
        }

        public static void Load(string path, string directory, string language)
        {
            var file = Path.Combine(directory ?? "", path ?? "");
            if (!File.Exists(file) && !File.Exists(path))
            {
                panicCallback?.Invoke("Script not found: " + path);
            }
        }

        public static void Exec(string code)
        {
        }

        public static void PushEvent(string name, object args)
        {
        }

        public static bool Process()
        {
            Thread.Sleep(16);
            var current = frame;
            if (current != null)
            {
                updateCallback?.Invoke(current);
            }
            return true;
        }

        public static void Release()
        {
            frame?.Dispose();
            frame = null;
            updateCallback = null;
            panicCallback = null;
        }
    }
}
