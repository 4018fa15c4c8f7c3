// Stand-in for Steamworks.NET's value types (ids, callback structs, enums): Steamworks.NET needs the
// native steam_api library and a signed-in Steam client, which these machines lack. Only the members
// that the project's code reads are here; enum values follow Steam's.
namespace Steamworks
{
    public record struct CSteamID(ulong m_SteamID)
    {
        public override string ToString() => m_SteamID.ToString();
    }

    public record struct SteamAPICall_t(ulong m_SteamAPICall);

    public struct LobbyCreated_t
    {
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public byte m_bSuccess;
    }

    public struct LobbyInvite_t
    {
        public ulong m_ulSteamIDUser;
        public ulong m_ulSteamIDLobby;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
    }

    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypePublic = 2
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4
    }

    public enum EFriendFlags
    {
        k_EFriendFlagAll = 0xFFFF
    }

    public enum EPersonaState
    {
        k_EPersonaStateOffline = 0,
        k_EPersonaStateOnline = 1,
        k_EPersonaStateAway = 3,
        k_EPersonaStateLookingToPlay = 6
    }

    public enum EP2PSend
    {
        k_EP2PSendReliable = 2
    }
}
