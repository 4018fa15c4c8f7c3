// Stand-in for Steamworks.NET's API classes over the in-memory Steam of SteamStandIn.cs (the real
// ones need the native steam_api library and a signed-in Steam, which these machines lack). Each
// call is made as the user logged in last, the way each game has its own Steam client.
using System;
using System.Collections.Generic;
using static Steamworks.SteamStandIn;

namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>
        /// Only reports whether a user is logged in, with nothing set up. In Steamworks, Init
        /// connects to the running Steam client and fails when none is reachable.
        /// </summary>
        public static bool Init() => current != null;

        // Delivers what was queued for the logged-in user before the call; what that queues waits
        // for the next frame.
        public static void RunCallbacks()
        {
            var due = current?.queue.ToArray() ?? Array.Empty<Action>();
            current?.queue.Clear();
            foreach (var deliver in due)
            {
                deliver();
            }
        }
    }

    public sealed class Callback<T>
    {
        internal Action<T> handler;
        private User _user;

        public static Callback<T> Create(Action<T> handler)
        {
            var callback = new Callback<T> { handler = handler, _user = current };
            current.listeners.Add(callback);
            return callback;
        }

        public void Unregister() => _user.listeners.Remove(this);
    }

    public sealed class CallResult<T>
    {
        internal Action<T, bool> handler;
        internal SteamAPICall_t call;

        public static CallResult<T> Create(Action<T, bool> handler) => new CallResult<T> { handler = handler };

        public void Set(SteamAPICall_t call)
        {
            this.call = call;
            current.listeners.Add(this);
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => current.id;
    }

    public static class SteamFriends
    {
        /// <summary>
        /// The flags are ignored here, so every friend counts and is indexable. In Steamworks, the
        /// flags select which relationships are counted and indexed.
        /// </summary>
        public static int GetFriendCount(EFriendFlags flags) => current?.friends.Count ?? 0;

        public static CSteamID GetFriendByIndex(int index, EFriendFlags flags) => current.friends[index];

        public static EPersonaState GetFriendPersonaState(CSteamID id) => Find(id)?.state ?? EPersonaState.k_EPersonaStateOffline;

        public static string GetFriendPersonaName(CSteamID id) => Find(id)?.name ?? "";

        public static bool SetRichPresence(string key, string value)
        {
            current.richPresence[key] = value;
            return true;
        }

        public static string GetFriendRichPresence(CSteamID id, string key) => Find(id)?.richPresence.GetValueOrDefault(key) ?? "";
    }

    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers)
        {
            var id = NewId();
            var lobby = new Lobby { owner = current.id, maxMembers = maxMembers, type = type };
            lobby.members.Add(current.id);
            Lobbies[id] = lobby;
            return Answer(new LobbyCreated_t { m_ulSteamIDLobby = id.m_SteamID });
        }

        public static SteamAPICall_t JoinLobby(CSteamID id)
        {
            var lobby = Lobbies.GetValueOrDefault(id);
            var response = lobby == null ? EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist
                : lobby.members.Count >= lobby.maxMembers ? EChatRoomEnterResponse.k_EChatRoomEnterResponseFull
                : lobby.type == ELobbyType.k_ELobbyTypePrivate && !lobby.invited.Contains(current.id) ? EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed
                : EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                lobby.members.Add(current.id);
                Tell(lobby, new LobbyChatUpdate_t { m_ulSteamIDLobby = id.m_SteamID }, current.id);
            }
            return Answer(new LobbyEnter_t { m_ulSteamIDLobby = id.m_SteamID, m_EChatRoomEnterResponse = (uint) response });
        }

        public static void LeaveLobby(CSteamID id)
        {
            if (!Lobbies.TryGetValue(id, out var lobby) || !lobby.members.Remove(current.id))
            {
                return;
            }
            if (lobby.members.Count == 0)
            {
                Lobbies.Remove(id);
                return;
            }
            if (lobby.owner == current.id)
            {
                lobby.owner = lobby.members[0];
            }
            Tell(lobby, new LobbyChatUpdate_t { m_ulSteamIDLobby = id.m_SteamID });
        }

        public static bool SetLobbyData(CSteamID id, string key, string value)
        {
            var lobby = Owned(id);
            if (lobby != null && lobby.data.GetValueOrDefault(key) != value)
            {
                lobby.data[key] = value;
                Tell(lobby, new LobbyDataUpdate_t { m_ulSteamIDLobby = id.m_SteamID, m_bSuccess = 1 });
            }
            return lobby != null;
        }

        public static bool DeleteLobbyData(CSteamID id, string key)
        {
            var lobby = Owned(id);
            if (lobby != null && lobby.data.Remove(key))
            {
                Tell(lobby, new LobbyDataUpdate_t { m_ulSteamIDLobby = id.m_SteamID, m_bSuccess = 1 });
            }
            return lobby != null;
        }

        public static string GetLobbyData(CSteamID id, string key) => Lobbies.TryGetValue(id, out var lobby) && (lobby.members.Contains(current.id) || current.fetched.Contains(id)) ? lobby.data.GetValueOrDefault(key) ?? "" : "";

        public static bool RequestLobbyData(CSteamID id)
        {
            var user = current;
            user.queue.Add(() => user.fetched.Add(id));
            Queue(user, new LobbyDataUpdate_t { m_ulSteamIDLobby = id.m_SteamID, m_bSuccess = (byte) (Lobbies.ContainsKey(id) ? 1 : 0) });
            return true;
        }

        public static bool SetLobbyType(CSteamID id, ELobbyType type)
        {
            var lobby = Owned(id);
            if (lobby != null)
            {
                lobby.type = type;
            }
            return lobby != null;
        }

        public static bool InviteUserToLobby(CSteamID id, CSteamID invitee)
        {
            Lobbies.GetValueOrDefault(id)?.invited.Add(invitee);
            Queue(Users[invitee], new LobbyInvite_t { m_ulSteamIDUser = current.id.m_SteamID, m_ulSteamIDLobby = id.m_SteamID });
            return true;
        }

        public static CSteamID GetLobbyOwner(CSteamID id) => Lobbies.GetValueOrDefault(id)?.owner ?? default;

        public static int GetNumLobbyMembers(CSteamID id) => Lobbies.GetValueOrDefault(id)?.members.Count ?? 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID id, int index) => Lobbies[id].members[index];

        public static int GetLobbyMemberLimit(CSteamID id) => Lobbies.GetValueOrDefault(id)?.maxMembers ?? 0;

        private static Lobby Owned(CSteamID id) => Lobbies.TryGetValue(id, out var lobby) && lobby.owner == current.id ? lobby : null;
    }

    public static class SteamNetworking
    {
        // Sending opens a session with the remote; the first packet from someone the remote has no
        // session with asks the remote to accept one, once.
        public static bool SendP2PPacket(CSteamID remote, byte[] data, uint size, EP2PSend sendType)
        {
            // sendType is ignored: every packet arrives whole and in order. In Steam, unreliable
            // sends may be dropped or reordered.
            var peer = Users[remote];
            current.sessions.Add(remote);
            peer.packets.Add((current.id, data[..(int) size]));
            if (!peer.sessions.Contains(current.id) && peer.requested.Add(current.id))
            {
                Queue(peer, new P2PSessionRequest_t { m_steamIDRemote = current.id });
            }
            return true;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID remote)
        {
            current.sessions.Add(remote);
            return true;
        }

        public static bool CloseP2PSessionWithUser(CSteamID remote)
        {
            current.sessions.Remove(remote);
            current.requested.Remove(remote);
            current.packets.RemoveAll(packet => packet.from == remote);
            return true;
        }

        public static bool IsP2PPacketAvailable(out uint size)
        {
            var next = NextPacket();
            size = next < 0 ? 0 : (uint) current.packets[next].data.Length;
            return next >= 0;
        }

        public static bool ReadP2PPacket(byte[] destination, uint destinationSize, out uint size, out CSteamID remote)
        {
            var next = NextPacket();
            size = 0;
            remote = default;
            if (next < 0)
            {
                return false;
            }
            (remote, var data) = current.packets[next];
            current.packets.RemoveAt(next);
            size = Math.Min((uint) data.Length, destinationSize);
            Array.Copy(data, destination, size);
            return true;
        }

        // Packets wait until the reader has a session with their sender.
        private static int NextPacket() => current.packets.FindIndex(packet => current.sessions.Contains(packet.from));
    }
}
