/*
 * Moves every server's client folder from one install root to another, in two steps. Plan collects
 * the folders that exist under the old root, their total size, and whether the two roots sit on
 * different volumes. Move checks all targets first and then works from that plan. On the same
 * volume it renames whole folders; across volumes it copies file by file, reporting progress by
 * bytes, and deletes each source after its copy.
 */
using System;
using System.IO;
using System.Linq;

namespace OmegaLauncher.Core
{
    /// <summary>Moves the servers' client folders from one install root to another.</summary>
    internal static class ClientInstallMigration
    {
        public delegate void ProgressReport(int percent, string info);

        public static InstallRootPlan Plan(string from, string to)
        {
            var plan = new InstallRootPlan();
            foreach (var server in ServerRegistry.Available)
            {
                string folder = Path.Combine(from, server.Folder);
                // Servers that share a folder name, compared ignoring case, are listed once, so
                // their bytes are not counted twice.
                if (!Directory.Exists(folder) || plan.Folders.Contains(server.Folder, StringComparer.OrdinalIgnoreCase))
                    continue;
                plan.Folders.Add(server.Folder);
                plan.Bytes += Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
            }
            var fromVolume = ClientInstallRoot.VolumeOf(from);
            var toVolume = ClientInstallRoot.VolumeOf(to);
            // When either volume cannot be found, the plan assumes different volumes and falls
            // back to copying.
            plan.CrossVolume = fromVolume == null || toVolume == null
                || !ClientInstallRoot.SamePath(fromVolume.RootDirectory.FullName, toVolume.RootDirectory.FullName);
            return plan;
        }

        /// <summary>
        /// Checks every target before moving anything: a non-empty folder of the same name in the
        /// new root is an IOException.
        /// </summary>
        public static void Move(string from, string to, InstallRootPlan plan, ProgressReport report)
        {
            foreach (string name in plan.Folders)
            {
                string target = Path.Combine(to, name);
                if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
                    throw new IOException("A pasta de destino ja contem " + name + ".");
            }
            Directory.CreateDirectory(to);
            long copied = 0;
            for (int i = 0; i < plan.Folders.Count; i++)
            {
                string name = plan.Folders[i];
                string source = Path.Combine(from, name);
                string target = Path.Combine(to, name);
                if (!plan.CrossVolume)
                {
                    // A target that exists here is empty, as checked above. The non-recursive
                    // Delete clears it because Directory.Move fails when the target already
                    // exists.
                    if (Directory.Exists(target))
                        Directory.Delete(target);
                    Directory.Move(source, target);
                    // Same-volume progress counts folders: with 4 folders, finishing the second
                    // reports 50.
                    report((i + 1) * 100 / plan.Folders.Count, name);
                    continue;
                }
                // ToList takes a snapshot of the file list before copying begins.
                foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToList())
                {
                    string relative = Path.GetRelativePath(source, file);
                    string destination = Path.Combine(target, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(file, destination, true);
                    copied += new FileInfo(file).Length;
                    // Cross-volume progress counts bytes over all folders: 300 of 1200 planned
                    // bytes reports 25, and a plan of 0 bytes reports 100.
                    report(plan.Bytes > 0 ? (int)(copied * 100 / plan.Bytes) : 100, name + ": " + relative);
                }
                // A source is deleted only after all its files are copied; an exception from a
                // copy leaves that source in place.
                Directory.Delete(source, true);
            }
        }
    }
}
