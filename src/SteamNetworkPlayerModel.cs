/*
 * Keeps a Steam lobby and the local user's online Steam friends in step with a multiplayer party
 * model. Start registers Steam callbacks for lobby chat, invites, lobby data and join requests,
 * and Update calls Refresh every ten seconds while discovery is on. Together these move
 * SteamNetworkPlayer objects between _partyPlayers (members of the local player's lobby, plus the
 * local player) and _otherPlayers (friends and inviters). The lobby owner publishes party settings
 * as lobby data strings, and each player's getters parse them back. A lobby is only re-created
 * when CreatePartyConnection has enabled the party, and most changes end in HandlePlayersChanged,
 * which raises the size and party events.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using OculusStudios.Platform.Core;
using Steamworks;
using UnityEngine;
using Zenject;

public class SteamNetworkPlayerModel : PlatformNetworkPlayerModel, INetworkPlayerModel
{
    /// <summary>
    /// Seconds between automatic Refresh calls made from Update.
    /// </summary>
    private const float kAutoRefreshRate = 10f;
    
    /// <summary>
    /// Rich presence keys: the first carries the lobby id as a decimal string that Refresh parses
    /// from each friend; the second holds "1" or "0", which Lobby.joinable reads from the lobby
    /// owner.
    /// </summary>
    private const string kLobbyKey = "lobby";
    private const string kLobbyJoinableKey = "lobby_joinable";
    /// <summary>
    /// Lobby data keys written by UpdateLobbyWithPartyInfo and parsed by SteamNetworkPlayer's
    /// getters; every value is a decimal integer except song packs, which use the mask's short
    /// string form.
    /// </summary>
    private const string kCurrentPartySizeKey = "currentPartySize";
    private const string kDifficultiesKey = "difficulties";
    private const string kModifiersKey = "modifiers";
    private const string kSongPacksKey = "songPacks";
    private const string kMaxPlayerCountKey = "maxPlayerCount";
    private const string kDiscoveryPolicyKey = "discoveryPolicy";
    private const string kInvitePolicyKey = "invitePolicy";
    private const string kGameplayServerModeKey = "gameplayServerMode";
    private const string kSongSelectionModeKey = "songSelectionMode";
    private const string kGameplayServerControlSettingsKey = "gameplayServerControlSettings";
    
    [Inject]
    private readonly IPlatform _platform;
    
    /// <summary>
    /// The local player is in _partyPlayers, so a player alone in a party counts as 1.
    /// </summary>
    public override int currentPartySize => _partyPlayers.Count;
    public override event System.Action<int> partySizeChangedEvent;
    public override event System.Action<INetworkPlayerModel> partyChangedEvent;
    public override event System.Action<INetworkPlayer> inviteRequestedEvent;

    private SteamNetworkPlayer _localPlayer;
    /// <summary>
    /// Requires both ownership (no lobby, or owning the lobby) and an enabled party, so a player
    /// with no lobby counts as owner only after CreatePartyConnection.
    /// </summary>
    public override bool localPlayerIsPartyOwner => _localPlayer != null && _localPlayer.isPartyOwner && _partyEnabled;
    public INetworkPlayer localPlayer => _localPlayer;
    
    /// <summary>
    /// Starting ten seconds in the past makes the refresh check in Update pass on the first frame.
    /// </summary>
    private float _lastRefreshTime = -kAutoRefreshRate;

    /// <summary>
    /// Set by CreatePartyConnection and cleared by DestroyPartyConnection; HandleLobbyChanged only
    /// re-creates a missing lobby while it is true.
    /// </summary>
    private bool _partyEnabled;

    /// <summary>
    /// Set in CreatePartyConnection: a Public discovery policy gives a public lobby, and every
    /// other policy gives a private one.
    /// </summary>
    private ELobbyType _lobbyType;
    /// <summary>
    /// Held in fields so the callback registrations stay referenced for the life of the model.
    /// </summary>
    private Callback<LobbyChatUpdate_t> _lobbyChatUpdatedCallback;
    private Callback<LobbyInvite_t> _lobbyInviteCallback;
    private Callback<LobbyDataUpdate_t> _lobbyDataUpdatedCallback;
    private Callback<GameLobbyJoinRequested_t> _lobbyJoinRequestedCallback;

    /// <summary>
    /// The create request stays non-null while a create is in flight, which stops TryCreateLobby
    /// from sending a second one; each JoinLobby call replaces the enter request.
    /// </summary>
    private SteamAsyncRequest<LobbyCreated_t> _lobbyCreateRequest;
    private SteamAsyncRequest<LobbyEnter_t> _lobbyEnterRequest;
    
    /// <summary>
    /// The code that moves players removes them from one list before adding them to the other, so a
    /// player sits in at most one list.
    /// </summary>
    private readonly List<SteamNetworkPlayer> _partyPlayers = new List<SteamNetworkPlayer>();
    private readonly List<SteamNetworkPlayer> _otherPlayers = new List<SteamNetworkPlayer>();

    /// <summary>
    /// Null when no connected player manager exists yet.
    /// </summary>
    protected SteamConnectionManager steamConnectionManager => connectedPlayerManager?.GetConnectionManager<SteamConnectionManager>();

    protected override void Start()
    {
        // Unity's overloaded equality makes this == null true for a destroyed object; returning
        // here leaves _localPlayer null.
        if (_platform?.user == null || this == null)
        {
            return;
        }

        _localPlayer = new SteamNetworkPlayer(this, new CSteamID(_platform.user.userId), isMe: true);
        _partyPlayers.Add(_localPlayer);
            
        // Registered after _localPlayer exists, because every handler reads it.
        _lobbyChatUpdatedCallback = Callback<LobbyChatUpdate_t>.Create(HandleLobbyChatUpdate);
        _lobbyInviteCallback = Callback<LobbyInvite_t>.Create(HandleLobbyInvite);
        _lobbyDataUpdatedCallback = Callback<LobbyDataUpdate_t>.Create(HandleLobbyDataUpdated);
        _lobbyJoinRequestedCallback = Callback<GameLobbyJoinRequested_t>.Create(HandleLobbyJoinRequested);
        
        Refresh();
    }

    protected override void Update()
    {
        base.Update();
            
        // Example: last refresh at 100 s and now 110.5 s gives 100 < 100.5, so a refresh runs, but
        // only while discoveryEnabled is true.
        if (_lastRefreshTime < Time.realtimeSinceStartup - kAutoRefreshRate && discoveryEnabled)
        {
            Refresh();
        }
    }

    protected override IEnumerable<INetworkPlayer> GetPartyPlayers()
    {
        return _partyPlayers;
    }

    protected override IEnumerable<INetworkPlayer> GetOtherPlayers()
    {
        return _otherPlayers;
    }

    /// <summary>
    /// Searches party players first and then other players, and returns null for an unknown id;
    /// callers that create a new player with ?? do not add it to either list.
    /// </summary>
    private SteamNetworkPlayer GetPlayer(CSteamID id)
    {
        for (var i = 0; i < _partyPlayers.Count; i++)
        {
            if (_partyPlayers[i].id == id)
            {
                return _partyPlayers[i];
            }
        }
        for (var i = 0; i < _otherPlayers.Count; i++)
        {
            if (_otherPlayers[i].id == id)
            {
                return _otherPlayers[i];
            }
        }
        return null;
    }
    /// <summary>
    /// Same search, keyed by the hashed user id that connected players report.
    /// </summary>
    private SteamNetworkPlayer GetPlayer(string userId)
    {
        for (var i = 0; i < _partyPlayers.Count; i++)
        {
            if (_partyPlayers[i].userId == userId)
            {
                return _partyPlayers[i];
            }
        }
        for (var i = 0; i < _otherPlayers.Count; i++)
        {
            if (_otherPlayers[i].userId == userId)
            {
                return _otherPlayers[i];
            }
        }
        return null;
    }
    
    private void HandleLobbyChatUpdate(LobbyChatUpdate_t param)
    {
        // Chat updates report members joining and leaving; updates for lobbies other than our own
        // are ignored.
        if (_localPlayer.lobby == null || param.m_ulSteamIDLobby != _localPlayer.lobby.id.m_SteamID)
        {
            return;
        }

        HandleLobbyChanged();
    }

    private void HandleLobbyJoinRequested(GameLobbyJoinRequested_t param)
    {
        // Joins directly from Steam's request, without the canJoin check that
        // SteamNetworkPlayer.Join makes.
        JoinLobby(param.m_steamIDLobby);
    }

    /// <summary>
    /// onJoinResult runs first on every outcome, so Join's isWaitingOnJoin flag is cleared even on
    /// failure. A failed join only raises the change events and leaves the local lobby as it was.
    /// </summary>
    private void JoinLobby(CSteamID id, System.Action onJoinResult = null)
    {
        var joinLobbyRequest = SteamMatchmaking.JoinLobby(id);
        _lobbyEnterRequest = new SteamAsyncRequest<LobbyEnter_t>();
        _lobbyEnterRequest.MakeRequest(joinLobbyRequest, (callback, failure) =>
        {
            onJoinResult?.Invoke();

            // Counts as failure: a failed call, any response other than success, or a zero lobby
            // id.
            if (failure || callback.m_EChatRoomEnterResponse != (uint) EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess || callback.m_ulSteamIDLobby == 0)
            {
                HandlePlayersChanged();
                return;
            }
            
            // A new Lobby object also clears the local player's cached settings through the lobby
            // setter.
            _localPlayer.lobby = new Lobby(new CSteamID(callback.m_ulSteamIDLobby));
            HandleLobbyChanged();
        });
    }
        
    private void HandleLobbyDataUpdated(LobbyDataUpdate_t param)
    {
        // A zero m_bSuccess means the data request failed, so nothing is updated.
        if (param.m_bSuccess == 0)
        {
            return;
        }
        
        // Data for some other lobby, such as a friend's, only refreshes its players and the UI; only
        // our own lobby goes through the full membership rebuild.
        if (_localPlayer.lobby == null || param.m_ulSteamIDLobby != _localPlayer.lobby.id.m_SteamID)
        {
            // Setting the lobby again drops the settings its players cached before this data came.
            foreach (var player in _otherPlayers)
            {
                if (player.lobby != null && player.lobby.id.m_SteamID == param.m_ulSteamIDLobby)
                {
                    player.lobby = player.lobby;
                }
            }

            HandlePlayersChanged();
            return;
        }

        HandleLobbyChanged();
    }

    /// <summary>
    /// Returns true when a lobby already exists, when a create is pending or when one has just been
    /// requested; it returns false only when there is no local player or the server connection
    /// manager can't be created.
    /// </summary>
    private bool TryCreateLobby()
    {
        if (_localPlayer == null)
        {
            return false;
        }
        
        if (_localPlayer.lobby != null)
        {
            return true;
        }
        
        if (_lobbyCreateRequest != null)
        {
            return true;
        }

        // The host needs a server-side connection manager before its lobby exists; one already
        // connected or connecting is reused.
        if (!isConnectedOrConnecting)
        {
            var startServerParams = new SteamConnectionManager.StartServerParams
            {
                steamNetworkPlayerModel = this
            };

            if (!CreateConnectedPlayerManager<SteamConnectionManager>(startServerParams))
            {
                return false;
            }
        }

        // Created with the chosen type; CreatePartyConnection switches an existing lobby to it.
        var createLobbyRequest = SteamMatchmaking.CreateLobby(_lobbyType, configuration.maxPlayerCount);
        _lobbyCreateRequest = new SteamAsyncRequest<LobbyCreated_t>();
        _lobbyCreateRequest.MakeRequest(createLobbyRequest, (callback, failure) =>
        {
            // Cleared before checking the result, so a failed create allows a later TryCreateLobby
            // to retry.
            _lobbyCreateRequest = null;
            if (!failure && callback.m_ulSteamIDLobby != 0)
            {
                _localPlayer.lobby = new Lobby(new CSteamID(callback.m_ulSteamIDLobby));
                // The settings are written before HandleLobbyChanged rebuilds the party and raises
                // the events.
                UpdateLobbyWithPartyInfo();
                HandleLobbyChanged();
            }
        });

        return true;
    }
    
    /// <summary>
    /// Ignores invites with a zero user or lobby id. A player created here is not added to either
    /// list, but it is still passed to inviteRequestedEvent.
    /// </summary>
    private void HandleLobbyInvite(LobbyInvite_t message)
    {
        if (message.m_ulSteamIDUser == 0 || message.m_ulSteamIDLobby == 0)
        {
            return;
        }

        var id = new CSteamID(message.m_ulSteamIDUser);
        var lobbyId = new CSteamID(message.m_ulSteamIDLobby);

        var player = GetPlayer(id) ?? new SteamNetworkPlayer(this, id);
        // An existing Lobby for the same id is kept, so its cached settings stay until the
        // requested data arrives and HandleLobbyDataUpdated resets them.
        if (player.lobby == null || !player.lobby.id.Equals(lobbyId))
        {
            player.lobby = new Lobby(lobbyId);
        }

        // Lets canJoin succeed even when the lobby isn't advertised as joinable; Join clears the
        // flag.
        player.hasInvitedMe = true;
        SteamMatchmaking.RequestLobbyData(lobbyId);

        inviteRequestedEvent?.Invoke(player);
    }
    
    /// <summary>
    /// With no lobby, this clears the lobby presence and re-creates a lobby if the party is
    /// enabled. With a lobby, it publishes presence and rebuilds _partyPlayers from Steam's member
    /// list.
    /// </summary>
    private void HandleLobbyChanged()
    {
        if (_localPlayer.lobby == null)
        {
            SteamFriends.SetRichPresence(kLobbyKey, string.Empty);
            if (_partyEnabled)
            {
                TryCreateLobby();
            }
            HandlePlayersChanged();
            return;
        }

        SteamFriends.SetRichPresence(kLobbyKey, _localPlayer.lobby.id.m_SteamID.ToString());
        // "1" when the local player owns a public lobby, or when the lobby owner's presence says
        // joinable; for example, a member of a private lobby whose owner publishes "1" also
        // publishes "1".
        SteamFriends.SetRichPresence(kLobbyJoinableKey, (_localPlayer.isLobbyOwner && _lobbyType == ELobbyType.k_ELobbyTypePublic) || _localPlayer.lobby.joinable ? "1" : "0");

        // Moves every party player except the local one to _otherPlayers and clears its lobby;
        // walking backwards keeps RemoveAt from skipping entries.
        for (var i = _partyPlayers.Count - 1; i >= 0; i--)
        {
            if (!_partyPlayers[i].isMe)
            {
                _partyPlayers[i].lobby = null;
                _otherPlayers.Add(_partyPlayers[i]);
                _partyPlayers.RemoveAt(i);
            }
        }

        // Members are read from Steam lazily, one index at a time.
        foreach (var memberId in _localPlayer.lobby.members)
        {
            var player = GetPlayer(memberId) ?? new SteamNetworkPlayer(this, memberId);

            // A player who is now a member no longer counts as awaiting an invite.
            player.isWaitingOnInvite = false;
            player.lobby = _localPlayer.lobby;
            // Remove before Add keeps a player out of both lists at once; the local player, skipped
            // by the loop above, is still in _partyPlayers and is not added again.
            _otherPlayers.Remove(player);
            if (!player.isMe)
            {
                _partyPlayers.Add(player);
            }
        }

        // A member that doesn't own the party and isn't already a client connects to the lobby
        // owner's server.
        if (!localPlayerIsPartyOwner && !isClient)
        {
            TryConnectToServer();
        }

        HandlePlayersChanged();
    }

    /// <summary>
    /// Raised in this order: size first, then the whole party.
    /// </summary>
    private void HandlePlayersChanged()
    {
        partySizeChangedEvent?.Invoke(currentPartySize);
        partyChangedEvent?.Invoke(this);
    }

    /// <summary>
    /// Called from the lobby create callback and from CreatePartyConnection when the local player
    /// owns the lobby. Enums and masks are written as their int values so the getters in
    /// SteamNetworkPlayer can parse them back.
    /// </summary>
    private void UpdateLobbyWithPartyInfo()
    {
        _localPlayer.lobby.SetData(kCurrentPartySizeKey, currentPartySize.ToString());
        _localPlayer.lobby.SetData(kDifficultiesKey, ((int) selectionMask.difficulties).ToString());
        _localPlayer.lobby.SetData(kModifiersKey, ((int) selectionMask.modifiers).ToString());
        _localPlayer.lobby.SetData(kSongPacksKey, selectionMask.songPacks.ToShortString());
        _localPlayer.lobby.SetData(kMaxPlayerCountKey, configuration.maxPlayerCount.ToString());
        _localPlayer.lobby.SetData(kDiscoveryPolicyKey, ((int) configuration.discoveryPolicy).ToString());
        _localPlayer.lobby.SetData(kInvitePolicyKey, ((int) configuration.invitePolicy).ToString());
        _localPlayer.lobby.SetData(kGameplayServerModeKey, ((int) configuration.gameplayServerMode).ToString());
        _localPlayer.lobby.SetData(kSongSelectionModeKey, ((int) configuration.songSelectionMode).ToString());
        _localPlayer.lobby.SetData(kGameplayServerControlSettingsKey, ((int) configuration.gameplayServerControlSettings).ToString());
    }

    /// <summary>
    /// Works as mark and sweep: it marks every other player removed, unmarks each friend found
    /// online, then drops those still marked. Party players are never marked, so Refresh never
    /// drops them.
    /// </summary>
    public void Refresh()
    {
        _lastRefreshTime = Time.realtimeSinceStartup;

        for (var i = 0; i < _otherPlayers.Count; i++)
        {
            _otherPlayers[i].removed = true;
        }

        var friendCount = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagAll);
        for (var i = 0; i < friendCount; i++)
        {
            var friendId = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagAll);
            var friendState = SteamFriends.GetFriendPersonaState(friendId);
            // Only Online and LookingToPlay count; any other state skips the friend, and that
            // friend stays marked.
            if (friendState != EPersonaState.k_EPersonaStateOnline && friendState != EPersonaState.k_EPersonaStateLookingToPlay)
            {
                continue;
            }

            var player = GetPlayer(friendId);
            if (player == null)
            {
                player = new SteamNetworkPlayer(this, friendId);
                _otherPlayers.Add(player);
            }

            player.removed = false;

            var richPresenceLobbyString = SteamFriends.GetFriendRichPresence(friendId, kLobbyKey);
            // The presence must parse as a nonzero ulong; anything else is handled like having no
            // lobby.
            if (!string.IsNullOrEmpty(richPresenceLobbyString) && ulong.TryParse(richPresenceLobbyString, out var lobbyId) && lobbyId != 0)
            {
                var id = new CSteamID(lobbyId);

                if (player.lobby != null)
                {
                    // An unchanged lobby id skips the list move and data request, so the player's
                    // cached settings survive.
                    if (player.lobby.id.Equals(id))
                    {
                        continue;
                    }
                }

                player.lobby = new Lobby(id);

                // A friend moves into the party only if it was in _otherPlayers, which Remove
                // reports.
                if (_localPlayer.SameLobbyAs(player))
                {
                    if (_otherPlayers.Remove(player))
                    {
                        _partyPlayers.Add(player);
                    }
                }
                else
                {
                    if (_partyPlayers.Remove(player))
                    {
                        _otherPlayers.Add(player);
                    }
                    // Asking for the data makes HandleLobbyDataUpdated fire later with the
                    // friend's lobby settings.
                    SteamMatchmaking.RequestLobbyData(id);
                }
            }
            else
            {
                player.lobby = null;

                if (_partyPlayers.Remove(player))
                {
                    _otherPlayers.Add(player);
                }
            }
        }

        // Backwards, so RemoveAt doesn't shift entries that are still to be checked.
        for (var i = _otherPlayers.Count - 1; i >= 0; i--)
        {
            if (_otherPlayers[i].removed)
            {
                _otherPlayers.RemoveAt(i);
            }
        }

        HandlePlayersChanged();
    }

    /// <summary>
    /// Fails if the base call fails or the config isn't a CreatePartyConfig. An owner with a lobby
    /// has its type and settings updated in place, and TryCreateLobby then returns true for that
    /// lobby.
    /// </summary>
    public override bool CreatePartyConnection<T>(INetworkPlayerModelPartyConfig<T> createConfig)
    {
        if (!base.CreatePartyConnection(createConfig))
        {
            return false;
        }

        var platformConfig = createConfig as CreatePartyConfig;

        if (platformConfig == null)
        {
            return false;
        }
            
        _partyEnabled = true;
        _lobbyType = platformConfig.configuration.discoveryPolicy == DiscoveryPolicy.Public ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypePrivate;
        
        if (localPlayerIsPartyOwner && _localPlayer.lobby != null)
        {
            SteamMatchmaking.SetLobbyType(_localPlayer.lobby.id, _lobbyType);
            UpdateLobbyWithPartyInfo();
        }

        return TryCreateLobby();
    }

    /// <summary>
    /// The party is disabled before leaving, because TryLeaveLobby ends in HandleLobbyChanged,
    /// which would otherwise create a new lobby straight away.
    /// </summary>
    public override void DestroyPartyConnection()
    {
        base.DestroyPartyConnection();
            
        _partyEnabled = false;
        TryLeaveLobby();
    }

    /// <summary>
    /// Matches by hashed user id; the events are raised even when no player matches.
    /// </summary>
    protected override void PlayerConnected(IBeatSaberConnectedPlayer connectedPlayer)
    {
        var player = GetPlayer(connectedPlayer.userId);
        if (player != null)
        {
            player.connectedPlayer = connectedPlayer;
        }

        HandlePlayersChanged();
    }

    protected override void PlayerDisconnected(IBeatSaberConnectedPlayer connectedPlayer)
    {
        var player = GetPlayer(connectedPlayer.userId);
        if (player != null)
        {
            player.connectedPlayer = null;
            // Clearing the lobby makes SameLobbyAs false for this player until a refresh or lobby
            // change sets it again.
            player.lobby = null;
        }

        HandlePlayersChanged();
    }

    /// <summary>
    /// The parameter shadows the property of the same name, so the value passed in is published,
    /// not _partyPlayers.Count.
    /// </summary>
    protected override void PartySizeChanged(int currentPartySize)
    {
        if (_localPlayer?.lobby == null)
        {
            return;
        }
        
        _localPlayer.lobby.SetData(kCurrentPartySizeKey, currentPartySize.ToString());
    }
    
    /// <summary>
    /// Unlike HandleLobbyChanged, this moves former party members to _otherPlayers without clearing
    /// their lobby objects; it then calls HandleLobbyChanged with no lobby, which clears the
    /// presence.
    /// </summary>
    private void TryLeaveLobby()
    {
        if (_localPlayer?.lobby == null)
        {
            return;
        }

        SteamMatchmaking.LeaveLobby(_localPlayer.lobby.id);
        _localPlayer.lobby = null;

        for (var i = _partyPlayers.Count - 1; i >= 0; i--)
        {
            if (!_partyPlayers[i].isMe)
            {
                _otherPlayers.Add(_partyPlayers[i]);
                _partyPlayers.RemoveAt(i);
            }
        }
            
        HandleLobbyChanged();
    }

    private void TryConnectToServer()
    {
        var connectToServerParams = new SteamConnectionManager.ConnectToServerParams
        {
            serverId = _localPlayer.lobby.owner,
            steamNetworkPlayerModel = this
        };

        CreateConnectedPlayerManager<SteamConnectionManager>(connectToServerParams);
    }

    /// <summary>
    /// Accepts only a player who shares the local lobby. A player not yet seen there is checked
    /// again every 100 ms: six checks and five delays, about 500 ms in total, before the result is
    /// false.
    /// </summary>
    public Task<bool> ShouldAcceptConnectionFromPlayer(CSteamID userId)
    {
        return ShouldAcceptConnectionFromPlayerAsync(userId);
    }

    private async Task<bool> ShouldAcceptConnectionFromPlayerAsync(CSteamID userId, int retries = 0)
    {
        var player = GetPlayer(userId);
        if (player?.SameLobbyAs(_localPlayer) ?? false)
        {
            return true;
        }

        if (retries == 5)
        {
            return false;
        }

        await Task.Delay(100);
            
        return await ShouldAcceptConnectionFromPlayerAsync(userId, retries + 1);
    }
    
    /// <summary>
    /// Null for ids that are in neither list.
    /// </summary>
    public string GetUserName(CSteamID id)
    {
        var player = GetPlayer(id);
        return player?.userName;
    }

    /// <summary>
    /// Holds only a lobby id, so each property and method queries or updates Steam on every call
    /// and nothing is cached.
    /// </summary>
    private class Lobby
    {
        public readonly CSteamID id;

        /// <summary>
        /// Reads the owner's rich presence, not lobby data, so it reflects what the owner last
        /// published.
        /// </summary>
        public bool joinable => SteamFriends.GetFriendRichPresence(owner, kLobbyJoinableKey) == "1";

        public bool TryGetData(string key, out string value)
        {
            value = SteamMatchmaking.GetLobbyData(id, key);
                
            // An empty value counts as missing, so callers fall back to their defaults.
            return !string.IsNullOrEmpty(value);
        }

        public CSteamID owner => SteamMatchmaking.GetLobbyOwner(id);
        public IEnumerable<CSteamID> members
        {
            get
            {
                // The count is read once, before any member is yielded.
                var count = SteamMatchmaking.GetNumLobbyMembers(id);
                for (var i = 0; i < count; i++)
                {
                    yield return SteamMatchmaking.GetLobbyMemberByIndex(id, i);
                }
            }
        }

        public int memberCount => SteamMatchmaking.GetNumLobbyMembers(id);
        public int maxMembers => SteamMatchmaking.GetLobbyMemberLimit(id);

        public Lobby(CSteamID id)
        {
            this.id = id;
        }

        public void SetData(string key, string value)
        {
            SteamMatchmaking.SetLobbyData(id, key, value);
        }

        public void DeleteData(string key)
        {
            SteamMatchmaking.DeleteLobbyData(id, key);
        }
    }

    /// <summary>
    /// Represents one Steam user, with that user's lobby, invite and join state. Its settings
    /// getters parse the lobby data published by that lobby's owner.
    /// </summary>
    private class SteamNetworkPlayer : INetworkPlayer
    {
        private readonly SteamNetworkPlayerModel _playerModel;
        private readonly CSteamID _id;
        public CSteamID id => _id;
        
        private readonly string _userId;
        public string userId => _userId;
        
        public string userName => SteamFriends.GetFriendPersonaName(_id);

        private readonly bool _isMe;
        public bool isMe => _isMe;

        public IBeatSaberConnectedPlayer connectedPlayer { get; set; }

        /// <summary>
        /// Gives 1 with no lobby, then the published size, then the live member count. Example:
        /// published "3" gives 3; with nothing published and two members it gives 2.
        /// </summary>
        public int currentPartySize
        {
            get
            {
                if (_lobby == null)
                {
                    return 1;
                }
                
                if (_lobby.TryGetData(kCurrentPartySizeKey, out var sizeString) && int.TryParse(sizeString, out var size))
                {
                    return size;
                }

                return _lobby.memberCount;
            }
        }

        /// <summary>
        /// Each read parses the lobby data again and falls back to the All masks with no lobby or
        /// for any key that is missing or doesn't parse.
        /// </summary>
        public BeatmapLevelSelectionMask selectionMask
        {
            get
            {
                var difficulties = BeatmapDifficultyMask.All;
                var modifiers = GameplayModifierMask.All;
                var songPacks = SongPackMask.all;
                if (_lobby != null)
                {
                    if (_lobby.TryGetData(kDifficultiesKey, out var difficultiesString))
                    {
                        if (int.TryParse(difficultiesString, out var parsedDifficulties))
                        {
                            // The mask is a byte, so a number above 255 wraps: 257 becomes 1.
                            difficulties = (BeatmapDifficultyMask) parsedDifficulties;
                        }
                    }
                    
                    if (_lobby.TryGetData(kModifiersKey, out var modifiersString))
                    {
                        if (int.TryParse(modifiersString, out var parsedModifiers))
                        {
                            // The mask is a ushort and wraps the same way, so 65537 reads as 1.
                            modifiers = (GameplayModifierMask) parsedModifiers;
                        }
                    }

                    // Song packs use the mask's own parser, which matches the short string form
                    // written by UpdateLobbyWithPartyInfo.
                    if (_lobby.TryGetData(kSongPacksKey, out var songPacksString) && SongPackMask.TryParse(songPacksString, out var parsedSongPacks))
                    {
                        songPacks = parsedSongPacks;
                    }
                }

                _cachedSelectionMask = new BeatmapLevelSelectionMask(difficulties, modifiers, songPacks);
                return _cachedSelectionMask.Value;
            }
        }

        public GameplayServerConfiguration configuration
        {
            get
            {
                // The cache is cleared by the lobby setter, which HandleLobbyDataUpdated also calls
                // when new data for the lobby comes.
                if (_cachedConfiguration != null)
                {
                    return _cachedConfiguration.Value;
                }

                // Defaults to the lobby's Steam member limit, or 1 with no lobby; a published max
                // player count overrides it.
                var maxPartySize = _lobby?.maxMembers ?? 1;
                var discoveryPolicy = DiscoveryPolicy.Public;
                var invitePolicy = InvitePolicy.AnyoneCanInvite;
                var gameplayServerMode = GameplayServerMode.Managed;
                var songSelectionMode = SongSelectionMode.OwnerPicks;
                var gameplayServerControlSettings = GameplayServerControlSettings.All;

                if (_lobby != null)
                {
                    if (_lobby.TryGetData(kMaxPlayerCountKey, out var sizeString) && int.TryParse(sizeString, out var size))
                    {
                        maxPartySize = size;
                    }

                    if (_lobby.TryGetData(kDiscoveryPolicyKey, out var discPolString) && int.TryParse(discPolString, out var discPol))
                    {
                        discoveryPolicy = (DiscoveryPolicy) discPol;
                    }

                    if (_lobby.TryGetData(kInvitePolicyKey, out var invPolString) && int.TryParse(invPolString, out var invPol))
                    {
                        invitePolicy = (InvitePolicy) invPol;
                    }

                    if (_lobby.TryGetData(kGameplayServerModeKey, out var servModeString) && int.TryParse(servModeString, out var servMode))
                    {
                        gameplayServerMode = (GameplayServerMode) servMode;
                    }

                    if (_lobby.TryGetData(kSongSelectionModeKey, out var songModString) && int.TryParse(songModString, out var songMod))
                    {
                        songSelectionMode = (SongSelectionMode) songMod;
                    }

                    if (_lobby.TryGetData(kGameplayServerControlSettingsKey, out var servControlString) && int.TryParse(servControlString, out var servControl))
                    {
                        gameplayServerControlSettings = (GameplayServerControlSettings) servControl;
                    }
                }

                _cachedConfiguration = new GameplayServerConfiguration(maxPartySize, discoveryPolicy, invitePolicy, gameplayServerMode, songSelectionMode, gameplayServerControlSettings);
                return _cachedConfiguration.Value;
            }
        }

        /// <summary>
        /// A player with no lobby counts as leading its own party.
        /// </summary>
        public bool isPartyOwner => _lobby == null || isLobbyOwner;
        /// <summary>
        /// False with no lobby, since a null owner never equals the id.
        /// </summary>
        public bool isLobbyOwner => _lobby?.owner == _id;

        private Lobby _lobby;
        public Lobby lobby
        {
            get => _lobby;
            set
            {
                // Every assignment clears both caches, even when the same Lobby is set again.
                _cachedConfiguration = null;
                _cachedSelectionMask = null;
                _lobby = value;
            }
        }

        public SteamNetworkPlayer(SteamNetworkPlayerModel playerModel, CSteamID id, bool isMe = false)
        {
            _playerModel = playerModel;
            _id = id;
            // The hashed id is computed once and matches the ids that connected players report.
            _userId = BeatSaberNetworkUtility.GetHashedUserId(id.ToString(), AuthenticationToken.PlatformType.Steam);
            _isMe = isMe;
        }

        /// <summary>
        /// True for the local player when it owns its party, or for the owner of the lobby the
        /// local player is in.
        /// </summary>
        public bool isMyPartyOwner => isPartyOwner && (isMe || SameLobbyAs(_playerModel._localPlayer));
        /// <summary>
        /// Needs a known lobby and either an invite from this player or an owner who advertises the
        /// lobby as joinable.
        /// </summary>
        public bool canJoin => _lobby != null && (hasInvitedMe || _lobby.joinable);

        public void Join()
        {
            if (!canJoin)
            {
                _playerModel.HandlePlayersChanged();
                return;
            }

            // The invite flag is cleared before joining, so joining again after a failure needs a
            // joinable lobby.
            isWaitingOnJoin = true;
            hasInvitedMe = false;
            _playerModel.JoinLobby(_lobby.id, () =>
            {
                isWaitingOnJoin = false;
            });
        }

        public bool requiresPassword => false;
        public void Join(string password)
        {
            
        }

        public bool isWaitingOnJoin { get; set; }
        /// <summary>
        /// Only the lobby owner can invite, and not while joining this player or when this player
        /// already shares the lobby.
        /// </summary>
        public bool canInvite => _playerModel._localPlayer.isLobbyOwner && !isWaitingOnJoin && !SameLobbyAs(_playerModel._localPlayer);

        public void Invite()
        {
            if (!canInvite)
            {
                _playerModel.HandlePlayersChanged();
                return;
            }

            isWaitingOnInvite = true;
            SteamMatchmaking.InviteUserToLobby(_playerModel._localPlayer._lobby.id, _id);
        }

        private float _inviteTime;
        private const float kInviteTimeout = 120f;
        /// <summary>
        /// A timestamp: 0 means not waiting, and an invite expires after 120 s. Example: an invite
        /// sent at 50 s still counts at 169 s (50 &gt; 49) but not at 171 s (50 &gt; 51 is false).
        /// </summary>
        public bool isWaitingOnInvite
        {
            get => _inviteTime > 0 && _inviteTime > Time.realtimeSinceStartup - kInviteTimeout;
            set => _inviteTime = value ? Time.realtimeSinceStartup : 0;
        }

        /// <summary>
        /// Only the party owner can kick, and only another player in its own lobby.
        /// </summary>
        public bool canKick => _playerModel.localPlayerIsPartyOwner && !isMe && SameLobbyAs(_playerModel._localPlayer);

        public void Kick()
        {
            if (!canKick)
            {
                _playerModel.HandlePlayersChanged();
                return;
            }
            
            // The kick goes through the server's connection manager, so on a non-server owner
            // nothing further happens.
            if (_playerModel.isServer)
            {
                _playerModel.connectedPlayerManager?.KickPlayer(userId, DisconnectedReason.Kicked);
            }
        }

        /// <summary>
        /// True for a player who shares the local lobby when the lobby has more than one member.
        /// </summary>
        public bool canLeave => SameLobbyAs(_playerModel._localPlayer) && _lobby.memberCount > 1;
        public void Leave()
        {
            // Leaving from any player ends the local party connection and leaves the lobby.
            _playerModel.DestroyPartyConnection();
        }

        public bool canBlock => false;
        public void Block()
        {
            
        }

        public bool canUnblock => false;
        public void Unblock()
        {
            
        }

        public void SendJoinResponse(bool accept)
        {
        }

        /// <summary>
        /// Accepting is a normal Join, which checks canJoin; declining does nothing.
        /// </summary>
        public void SendInviteResponse(bool accept)
        {
            if (accept)
            {
                Join();
            }
        }

        /// <summary>
        /// Compares lobby ids, not Lobby objects, because separate objects are made for the same
        /// lobby; it is false when either side has no lobby.
        /// </summary>
        public bool SameLobbyAs(SteamNetworkPlayer other)
        {
            if (_lobby == null)
            {
                return false;
            }

            if (other._lobby == null)
            {
                return false;
            }
            
            return _lobby.id.Equals(other._lobby.id);
        }

        private BeatmapLevelSelectionMask? _cachedSelectionMask;
        private GameplayServerConfiguration? _cachedConfiguration;
        /// <summary>
        /// removed is used only by Refresh's sweep; hasInvitedMe is set by HandleLobbyInvite and
        /// cleared by Join.
        /// </summary>
        public bool removed;
        public bool hasInvitedMe;
    }
}
