/*
 * Writes a desktop .url shortcut that points at an executable through its file URI.
 */
using System;
using System.IO;

namespace OmegaLauncher.Core
{
    internal static class ShortcutManager
    {
        /// <summary>Writes an Internet shortcut (.url) to exePath on the desktop.</summary>
        public static void CreateDesktopShortcut(string exePath)
        {
            // DoNotVerify returns the desktop path even if the folder is missing, and the next
            // line creates it.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolderOption.DoNotVerify);
            Directory.CreateDirectory(desktop);
            string shortcut = Path.Combine(desktop, Path.GetFileNameWithoutExtension(exePath) + ".url");
            File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=" + new Uri(Path.GetFullPath(exePath)).AbsoluteUri
                + "\r\nIconFile=" + exePath + "\r\n");
        }
    }
}
