/*
 * Holds the server list and the selected server as static state guarded by one lock, starting from
 * the configured servers with the first one selected. Select and SelectNext change the selection.
 * ApplyRemoteConfiguration swaps the whole list and keeps the current server by id when the new
 * list still has it. Events are raised after the lock is released, with ServersChanged before
 * CurrentChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// The known servers and the current one. Starts from launcher.json; the remote list may
    /// replace it.
    /// </summary>
    internal static class ServerRegistry
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// The configured servers are copied, so the registry owns its list; with an empty
        /// configuration Current starts as null.
        /// </summary>
        private static List<ServerDefinition> _servers = new List<ServerDefinition>(CoreGlobals.ConfiguredServers);
        private static ServerDefinition _current = _servers.FirstOrDefault();

        public static event EventHandler<ServerDefinition> CurrentChanged;
        public static event EventHandler ServersChanged;

        public static ReadOnlyCollection<ServerDefinition> Available
        {
            get { lock (Sync) return _servers.AsReadOnly(); }
        }

        public static ServerDefinition Current => _current;

        public static bool CanSwitch
        {
            get { lock (Sync) return _servers.Count > 1; }
        }

        public static bool Select(string id)
        {
            ServerDefinition server;
            lock (Sync)
            {
                server = _servers.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
                if (server == null)
                    return false;
                // Selecting the current server again succeeds without raising CurrentChanged.
                if (ReferenceEquals(server, _current))
                    return true;
                _current = server;
            }
            RaiseCurrentChanged(server);
            return true;
        }

        public static ServerDefinition SelectNext()
        {
            ServerDefinition next;
            lock (Sync)
            {
                if (_servers.Count == 0)
                    return null;
                // The index wraps around: with three servers and the third selected, (2 + 1) % 3
                // picks the first, and a Current missing from the list gives IndexOf -1, which
                // also picks the first.
                next = _servers[(_servers.IndexOf(_current) + 1) % _servers.Count];
            }
            Select(next.Id);
            return _current;
        }

        /// <summary>
        /// Replaces the list with a JSON array of server definitions. An unreadable, empty or
        /// incomplete list, or one equal to the current, changes nothing and returns false.
        /// </summary>
        public static bool ApplyRemoteConfiguration(string json)
        {
            List<ServerDefinition> list;
            try
            {
                list = JsonConvert.DeserializeObject<List<ServerDefinition>>(json);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("Servers", "lista remota invalida: " + ex.Message);
                return false;
            }
            if (list == null || list.Count == 0 || list.Any(s => s == null || string.IsNullOrWhiteSpace(s.Id)
                || string.IsNullOrWhiteSpace(s.Folder) || string.IsNullOrWhiteSpace(s.Executable)))
                return false;

            ServerDefinition kept;
            lock (Sync)
            {
                // Comparing serialized forms finds a list equal in content and order to the
                // current one, so fetching the same remote list again raises no events.
                if (JsonConvert.SerializeObject(list) == JsonConvert.SerializeObject(_servers))
                    return false;
                _servers = list;
                // The kept server is the new list's entry with the same id and its new settings;
                // failing that, the first entry becomes current.
                kept = _current == null ? null : list.FirstOrDefault(s => string.Equals(s.Id, _current.Id, StringComparison.OrdinalIgnoreCase));
                _current = kept ?? list[0];
            }
            var handler = ServersChanged;
            if (handler != null)
                handler(null, EventArgs.Empty);
            // CurrentChanged is raised only when the id changed, so a kept server replaced by its
            // new definition raises only ServersChanged.
            if (kept == null)
                RaiseCurrentChanged(_current);
            return true;
        }

        private static void RaiseCurrentChanged(ServerDefinition server)
        {
            var handler = CurrentChanged;
            if (handler != null)
                handler(null, server);
        }
    }
}
