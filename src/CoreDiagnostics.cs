using System;
using System.Globalization;
using System.IO;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// One diagnostic line to the console and to launcher.log in the app folder.
    /// </summary>
    internal static class CoreDiagnostics
    {
        private const string LogFileName = "launcher.log";
        private static readonly object Sync = new object();

        public static void Log(string area, string text)
        {
            try
            {
                string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "] [" + area + "] " + text;
                Console.WriteLine(line);
                lock (Sync)
                    File.AppendAllText(Path.Combine(CoreGlobals.GetAppFolder(), LogFileName), line + Environment.NewLine);
            }
            catch
            {
                // Diagnostics never break the operation that logs.
            }
        }
    }
}
