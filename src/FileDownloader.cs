/*
 * Applies the current patch list's divergent and removed files to the client folder as a
 * recoverable transaction. BeginDownloadTransactionAsync downloads each divergent file into new/
 * and checks its size and CRC before touching the live folder. It then writes the journal, moves
 * each original into backup/, and moves the new files into place. The caller receives an
 * AppliedFileTransaction and must either Complete it, which deletes update_tx, or let Dispose roll
 * it back. RecoverInterruptedTransactions replays the same journal through Rollback after a crash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Downloads the divergent files and swaps them in as one transaction, kept in the client
    /// folder's update_tx/: new/ holds the downloads, backup/ the originals, journal.json what was
    /// touched.
    /// </summary>
    internal static class FileDownloader
    {
        private const string TransactionFolder = "update_tx";
        private const string JournalFile = "journal.json";

        /// <summary>
        /// One touched path: Name is relative to the client folder. HadOriginal says whether a live
        /// file existed before, which decides whether rollback restores it or deletes the new one.
        /// </summary>
        internal sealed class JournalEntry
        {
            public string Name { get; set; }
            public bool HadOriginal { get; set; }
        }

        public sealed class AppliedFileTransaction : IDisposable
        {
            private readonly string _clientFolder;
            private readonly List<JournalEntry> _journal;
            /// <summary>
            /// Set by Complete or by the first rollback attempt, so Dispose after Complete does
            /// nothing and a rollback is tried at most once.
            /// </summary>
            private bool _finished;

            internal AppliedFileTransaction(string clientFolder, List<JournalEntry> journal)
            {
                _clientFolder = clientFolder;
                _journal = journal;
            }

            /// <summary>
            /// False for the empty transaction returned when nothing was divergent and nothing was
            /// to be removed.
            /// </summary>
            public bool HasChanges => _journal.Count > 0;

            public void Complete()
            {
                // Deleting update_tx also deletes the journal, so later recovery no longer sees
                // this update.
                DeleteFolder(Path.Combine(_clientFolder, TransactionFolder));
                _finished = true;
            }

            /// <summary>
            /// Puts every original back and deletes files that had none. A failed restore throws and
            /// leaves update_tx for the next recovery.
            /// </summary>
            public void RollbackOrThrow()
            {
                if (_finished)
                    return;
                // Marked finished before rolling back, so a Rollback that throws is not retried by
                // Dispose; the kept update_tx is left for RecoverInterruptedTransactions.
                _finished = true;
                Rollback(_clientFolder, _journal);
            }

            public void Dispose()
            {
                try
                {
                    // Dispose logs and swallows a rollback failure, so a using block that ends by
                    // an exception keeps that original exception.
                    RollbackOrThrow();
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("Transaction", "rollback falhou: " + ex.Message);
                }
            }
        }

        public static List<string> GetPendingRemovals(string clientFolder)
        {
            return CoreGlobals.RemovedFiles.Where(name => File.Exists(ManifestPath.ResolveInside(clientFolder, name))).ToList();
        }

        /// <summary>
        /// Returns null, with ErrorOccurred raised, when a download fails or does not match the
        /// manifest; the client folder is then untouched.
        /// </summary>
        public static async Task<AppliedFileTransaction> BeginDownloadTransactionAsync(LauncherCore core)
        {
            string clientFolder = CoreGlobals.GetClientFolder();
            string transactionFolder = Path.Combine(clientFolder, TransactionFolder);
            string newFolder = Path.Combine(transactionFolder, "new");
            string backupFolder = Path.Combine(transactionFolder, "backup");
            // Case-insensitive set, so a name in OldFiles matches its Files entry regardless of
            // letter case.
            var pending = new HashSet<string>(CoreGlobals.OldFiles, StringComparer.OrdinalIgnoreCase);
            var entries = CoreGlobals.Files.Where(file => pending.Contains(file.Name)).ToList();
            var removals = GetPendingRemovals(clientFolder);

            // Any leftover transaction folder is deleted here, backups included.
            // RecoverInterruptedTransactions must run before this for the same folder, or a
            // journal left by a crash is lost with its originals.
            DeleteFolder(transactionFolder);
            if (entries.Count == 0 && removals.Count == 0)
                return new AppliedFileTransaction(clientFolder, new List<JournalEntry>());
            try
            {
                var listUri = new Uri(ServerRegistry.Current.PatchListUrl);
                long total = entries.Sum(file => file.Size);
                long before = 0;
                core.RaiseStatusChanged("DOWNLOADING");
                foreach (var entry in entries)
                {
                    string target = ManifestPath.ResolveInside(newFolder, entry.Name);
                    // Each name is escaped segment by segment and resolved against the patch list
                    // URL. With the list at .../patch/list.txt, the name "data/a b.bin" becomes
                    // .../patch/data/a%20b.bin, and its slashes stay path separators.
                    string url = new Uri(listUri, string.Join("/", entry.Name.Split('/').Select(Uri.EscapeDataString))).AbsoluteUri;
                    core.RaiseDownloadInfoChanged(entry.Name);
                    await HttpDownload.DownloadToFileAsync(url, target, delegate(long done, long length, double speed)
                    {
                        // Progress spans all files, with before holding the bytes already
                        // finished. With files of 100 and 300 bytes, 50 bytes into the second
                        // gives (100 + 50) * 100 / 400 = 37. A total of 0 reports 100.
                        core.RaiseCurrentProgressChanged(total > 0 ? (int)((before + done) * 100 / total) : 100, speed, before + done, total);
                    }).ConfigureAwait(false);
                    // before advances by the manifest size, not the downloaded length; a mismatch
                    // is rejected just below anyway.
                    before += entry.Size;
                    // Size is checked first, so a truncated file fails without being hashed.
                    if (new FileInfo(target).Length != entry.Size
                        || !string.Equals(CRCProcessor.ComputeFileHex(target), entry.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("o arquivo baixado nao confere com a ListaPatch: " + entry.Name);
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("Download", "falhou: " + ex.Message);
                // Only update_tx is removed here, since no live file has been moved yet.
                DeleteFolder(transactionFolder);
                core.RaiseShowPlay(false);
                core.RaiseErrorOccurred("Falha ao baixar a atualizacao: " + ex.Message, "Erro de Download");
                return null;
            }

            // The journal records each download, with whether a live file exists at this moment,
            // and each removal with HadOriginal true.
            var journal = entries.Select(entry => new JournalEntry
            {
                Name = entry.Name,
                HadOriginal = File.Exists(ManifestPath.ResolveInside(clientFolder, entry.Name))
            }).Concat(removals.Select(name => new JournalEntry { Name = name, HadOriginal = true })).ToList();
            Directory.CreateDirectory(transactionFolder);
            // The journal is written before any live file moves, so a crash from here on leaves
            // enough for RecoverInterruptedTransactions to undo.
            File.WriteAllText(Path.Combine(transactionFolder, JournalFile), JsonConvert.SerializeObject(journal));
            var transaction = new AppliedFileTransaction(clientFolder, journal);
            try
            {
                // Every original, including files to be removed, is moved into backup/ first. A
                // removal happens by moving the file aside, and Complete discards it with
                // update_tx.
                foreach (var item in journal.Where(item => item.HadOriginal))
                    MoveFile(ManifestPath.ResolveInside(clientFolder, item.Name), ManifestPath.ResolveInside(backupFolder, item.Name));
                foreach (var entry in entries)
                {
                    string live = ManifestPath.ResolveInside(clientFolder, entry.Name);
                    MoveFile(ManifestPath.ResolveInside(newFolder, entry.Name), live);
                    HashCache.Set(live, entry.Hash);
                }
            }
            catch
            {
                // A failed move rolls back what was moved and rethrows. If the rollback itself
                // throws, that exception replaces the original one.
                transaction.RollbackOrThrow();
                throw;
            }
            CoreDiagnostics.Log("Transaction", entries.Count + " arquivo(s) aplicado(s), " + removals.Count + " removido(s)");
            return transaction;
        }

        /// <summary>
        /// A journal left by a crash is rolled back; a transaction folder without one held only
        /// downloads and is deleted.
        /// </summary>
        public static void RecoverInterruptedTransactions(string clientFolder)
        {
            string transactionFolder = Path.Combine(clientFolder, TransactionFolder);
            if (!Directory.Exists(transactionFolder))
                return;
            string journalPath = Path.Combine(transactionFolder, JournalFile);
            if (!File.Exists(journalPath))
            {
                // Without a journal no live file was moved, because the journal is written before
                // the first move.
                DeleteFolder(transactionFolder);
                return;
            }
            CoreDiagnostics.Log("Transaction", "restaurando atualizacao interrompida");
            Rollback(clientFolder, JsonConvert.DeserializeObject<List<JournalEntry>>(File.ReadAllText(journalPath)));
        }

        private static void Rollback(string clientFolder, List<JournalEntry> journal)
        {
            string backupFolder = Path.Combine(clientFolder, TransactionFolder, "backup");
            var failures = new List<string>();
            // Entries are restored one by one and failures are collected, so one bad file does not
            // stop the rest; all failures are then reported together.
            foreach (var item in journal)
            {
                try
                {
                    string live = ManifestPath.ResolveInside(clientFolder, item.Name);
                    string backup = ManifestPath.ResolveInside(backupFolder, item.Name);
                    // An original with no backup was never moved, so it is still in place.
                    if (File.Exists(backup))
                        MoveFile(backup, live);
                    else if (!item.HadOriginal && File.Exists(live))
                        File.Delete(live);
                }
                catch (Exception ex)
                {
                    failures.Add(item.Name + ": " + ex.Message);
                }
            }
            if (failures.Count > 0)
                throw new IOException("Nao foi possivel restaurar: " + string.Join("; ", failures));
            // update_tx is deleted only when every entry was restored; otherwise it stays, journal
            // included, for the next recovery.
            DeleteFolder(Path.Combine(clientFolder, TransactionFolder));
        }

        private static void MoveFile(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Overwriting lets a rollback put a backup over the new file that took its path.
            File.Move(source, target, true);
        }

        private static void DeleteFolder(string folder)
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}
