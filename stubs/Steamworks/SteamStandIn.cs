// Stand-in for the Steam client and Steam's servers behind Steamworks.NET, which need the native
// steam_api library and a signed-in Steam, which these machines lack: one in-memory Steam shared by
// every user of the process. SteamStandIn sets it up and acts for Steam's own side; the API classes
// in Steam.cs make their calls as the user logged in last.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamStandIn
    {
        internal class User
        {
            public CSteamID id;
            public string name;
            public EPersonaState state;
            public readonly List<CSteamID> friends = new List<CSteamID>();
            public readonly Dictionary<string, string> richPresence = new Dictionary<string, string>();
            // The Callback<T> and CallResult<T> objects that this user's client registered.
            public readonly List<object> listeners = new List<object>();
            // What waits for this user's next SteamAPI.RunCallbacks.
            public readonly List<Action> queue = new List<Action>();
            public readonly HashSet<CSteamID> sessions = new HashSet<CSteamID>();
            // Users whose first packet has already sent this user a P2PSessionRequest_t.
            public readonly HashSet<CSteamID> requested = new HashSet<CSteamID>();
            public readonly List<(CSteamID from, byte[] data)> packets = new List<(CSteamID, byte[])>();
            // Lobbies this user is not in whose data a RequestLobbyData has brought.
            public readonly HashSet<CSteamID> fetched = new HashSet<CSteamID>();
        }

        internal class Lobby
        {
            public CSteamID owner;
            public readonly List<CSteamID> members = new List<CSteamID>();
            public int maxMembers;
            public ELobbyType type;
            // Only these users may join a private lobby.
            public readonly HashSet<CSteamID> invited = new HashSet<CSteamID>();
            public readonly Dictionary<string, string> data = new Dictionary<string, string>();
        }

        internal static readonly Dictionary<CSteamID, User> Users = new Dictionary<CSteamID, User>();
        internal static readonly Dictionary<CSteamID, Lobby> Lobbies = new Dictionary<CSteamID, Lobby>();
        internal static User current;
        private static ulong _lastId = 1 << 20;

        public static void AddUser(ulong id, string name, EPersonaState state)
        {
            Users[new CSteamID(id)] = new User { id = new CSteamID(id), name = name, state = state };
        }

        public static void Befriend(ulong a, ulong b)
        {
            Users[new CSteamID(a)].friends.Add(new CSteamID(b));
            Users[new CSteamID(b)].friends.Add(new CSteamID(a));
        }

        public static void SetPersonaState(ulong id, EPersonaState state) => Users[new CSteamID(id)].state = state;

        // An id that no user has logs nobody in.
        public static void LogIn(ulong id) => current = Find(new CSteamID(id));

        public static void Post<T>(ulong user, T callback) => Queue(Users[new CSteamID(user)], callback);

        public static void Reset()
        {
            Users.Clear();
            Lobbies.Clear();
            current = null;
        }

        internal static User Find(CSteamID id) => Users.GetValueOrDefault(id);

        internal static CSteamID NewId() => new CSteamID(++_lastId);

        internal static void Queue<T>(User user, T callback)
        {
            user.queue.Add(() =>
            {
                foreach (var listener in user.listeners.OfType<Callback<T>>().ToArray())
                {
                    listener.handler(callback);
                }
            });
        }

        // Queues the result of a call by the logged-in user for its CallResult<T>, which runs once.
        internal static SteamAPICall_t Answer<T>(T result)
        {
            var call = new SteamAPICall_t(NewId().m_SteamID);
            var user = current;
            user.queue.Add(() =>
            {
                foreach (var listener in user.listeners.OfType<CallResult<T>>().Where(listener => listener.call == call).ToArray())
                {
                    user.listeners.Remove(listener);
                    listener.handler(result, false);
                }
            });
            return call;
        }

        // Queues a callback for each member of the lobby but one.
        internal static void Tell<T>(Lobby lobby, T callback, CSteamID except = default)
        {
            foreach (var member in lobby.members.Where(member => member != except))
            {
                Queue(Users[member], callback);
            }
        }
    }
}
