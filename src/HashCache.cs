/*
 * Keeps file hashes in a case-insensitive map keyed by normalized full path, and persists them to
 * hash_cache.json in one client folder at a time. EnsureLoaded binds the cache to a folder.
 * GetHashWithCache reuses a stored hash while the file's size and UTC write time still match;
 * otherwise it computes one through CRCProcessor and stores it. Every store sets a dirty flag that
 * SaveIfDirty checks. Loading, saving and clearing share one lock, but lookups and stores do not
 * take it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace OmegaLauncher.Core
{
    public static class HashCache
    {
        private const string CacheFileName = "hash_cache.json";
        private const string LongPathPrefix = @"\\?\";

        public class CacheEntry
        {
            public string Hash { get; set; }
            public long FileSize { get; set; }
            public long ModifiedTicks { get; set; }
        }

        /// <summary>
        /// Not readonly because EnsureLoaded builds a new dictionary for each folder, passing the
        /// case-insensitive comparer again each time.
        /// </summary>
        private static ConcurrentDictionary<string, CacheEntry> _cache = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _fileLock = new object();
        private static string _loadedFolder;
        /// <summary>
        /// Cleared only by a successful save, a folder switch or ClearCache, so a failed or skipped
        /// save leaves it set for the next SaveIfDirty.
        /// </summary>
        private static volatile bool _dirty;

        public static void EnsureLoaded(string clientFolder)
        {
            if (string.IsNullOrEmpty(clientFolder))
                return;
            // Normalizing makes C:\Game\ and C:\Game the same folder, so the repeat check below
            // avoids rereading the file for either form.
            string norm = Normalize(clientFolder);
            lock (_fileLock)
            {
                if (string.Equals(_loadedFolder, norm, StringComparison.OrdinalIgnoreCase))
                    return;
                // Saves the previous folder's entries, even when nothing changed, before the new
                // dictionary below discards them.
                if (_loadedFolder != null)
                    SaveInternal();
                _cache = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
                _loadedFolder = norm;
                _dirty = false;
                try
                {
                    string cachePath = CacheFilePath(norm);
                    if (!File.Exists(cachePath))
                        return;
                    var loaded = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, CacheEntry>>(File.ReadAllText(cachePath));
                    if (loaded != null)
                    {
                        // Deserialization yields a case-sensitive dictionary, so it is copied with
                        // the case-insensitive comparer. A file that deserializes to null leaves
                        // the cache empty.
                        _cache = new ConcurrentDictionary<string, CacheEntry>(loaded, StringComparer.OrdinalIgnoreCase);
                        Console.WriteLine($"[HashCache] Carregado: {_cache.Count} entradas de {norm}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[HashCache] Erro ao carregar: " + ex.Message);
                    // A bad file leaves an empty cache, but _loadedFolder stays set, so later
                    // calls for this folder do not retry the read. The next successful save
                    // replaces the file.
                    _cache = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        public static void SaveIfDirty()
        {
            lock (_fileLock)
            {
                if (_dirty)
                    SaveInternal();
            }
        }

        private static void SaveInternal()
        {
            if (_loadedFolder == null)
                return;
            try
            {
                if (!Directory.Exists(_loadedFolder))
                    return;
                // Grava so o que pertence a pasta carregada (defesa contra pastas antigas)
                string prefix = _loadedFolder + Path.DirectorySeparatorChar;
                // The appended separator keeps sibling folders out: for folder C:\Game,
                // C:\Game\data\a.pak is kept but C:\Games\a.pak is not. Entries for files deleted
                // since they were hashed are dropped as well.
                var toSave = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _cache)
                {
                    if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(kv.Key))
                    {
                        toSave[kv.Key] = kv.Value;
                    }
                }
                string cachePath = CacheFilePath(_loadedFolder);
                // Writing to .tmp first means a failed write leaves the existing cache file
                // intact. Only after that is the old file deleted and the new one moved into its
                // place.
                string tmp = cachePath + ".tmp";
                File.WriteAllText(tmp, Newtonsoft.Json.JsonConvert.SerializeObject(toSave, Newtonsoft.Json.Formatting.None));
                if (File.Exists(cachePath))
                    File.Delete(cachePath);
                File.Move(tmp, cachePath);
                _dirty = false;
                Console.WriteLine($"[HashCache] Gravado: {toSave.Count} entradas");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HashCache] Erro ao salvar: " + ex.Message);
            }
        }

        public static string GetHashWithCache(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return string.Empty;
            return GetHashWithCache(new FileInfo(filePath));
        }

        public static string GetHashWithCache(FileInfo info)
        {
            if (info == null) return string.Empty;
            string path = info.FullName;

            try
            {
                // A missing file returns an empty string, the same value as a failure, and nothing
                // is stored for it.
                if (!info.Exists) return string.Empty;

                string key = Normalize(path);
                long ticks = info.LastWriteTimeUtc.Ticks;

                // Cache hit: tamanho + data inalterados
                if (_cache.TryGetValue(key, out var cached)
                    && cached != null
                    && cached.FileSize == info.Length
                    && cached.ModifiedTicks == ticks
                    && !string.IsNullOrEmpty(cached.Hash))
                {
                    return cached.Hash;
                }

                // A change in size or write time forces a new hash. For example, an entry for 1024
                // bytes at ticks T misses once the file is rewritten at the same size at a later
                // time.
                string hash = CRCProcessor.ComputeFileHex(path);
                // Empty results are not stored, so the next call for the same file computes again.
                if (!string.IsNullOrEmpty(hash))
                    Store(key, hash, info.Length, ticks);
                return hash;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HashCache] Erro para " + path + ": " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// The caller must pass the hash of the file as it is now, because it is recorded against
        /// the current size and write time and reused until either of them changes.
        /// </summary>
        public static void Set(string filePath, string hash)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(hash))
                return;
            try
            {
                var info = new FileInfo(filePath);
                if (!info.Exists)
                    return;
                Store(Normalize(filePath), hash, info.Length, info.LastWriteTimeUtc.Ticks);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HashCache] Erro ao registrar " + filePath + ": " + ex.Message);
            }
        }

        private static void Store(string key, string hash, long size, long ticks)
        {
            _cache[key] = new CacheEntry { Hash = hash, FileSize = size, ModifiedTicks = ticks };
            _dirty = true;
        }

        /// <summary>
        /// Removes entries whose files are gone and marks the cache dirty only if at least one was
        /// removed. It takes no lock and does not save.
        /// </summary>
        public static void CleanupCache()
        {
            var toDel = new List<string>();
            foreach (var kv in _cache)
                if (!File.Exists(kv.Key))
                    toDel.Add(kv.Key);
            foreach (var key in toDel)
                _cache.TryRemove(key, out _);
            if (toDel.Count > 0)
            {
                _dirty = true;
                Console.WriteLine($"[HashCache] Removidas {toDel.Count} entradas obsoletas");
            }
        }

        /// <summary>
        /// _loadedFolder is kept, so a later EnsureLoaded for the same folder returns early, and
        /// the cache refills only through newly computed or Set hashes.
        /// </summary>
        public static void ClearCache()
        {
            lock (_fileLock)
            {
                _cache.Clear();
                _dirty = false;
                if (_loadedFolder == null)
                    return;
                try
                {
                    string cachePath = CacheFilePath(_loadedFolder);
                    if (File.Exists(cachePath))
                        File.Delete(cachePath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[HashCache] Erro ao limpar: " + ex.Message);
                }
            }
        }

        private static string CacheFilePath(string folder)
        {
            return Path.Combine(folder, CacheFileName);
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            // For example, \\?\C:\Game\ loses the prefix here and the trailing separator below,
            // giving C:\Game.
            if (path.StartsWith(LongPathPrefix, StringComparison.Ordinal))
                path = path.Substring(LongPathPrefix.Length);
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
