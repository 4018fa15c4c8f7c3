/*
 * Carries a party's connections over Steam P2P packets, as server or client depending on the
 * params given to Init. A server registers a P2PSessionRequest_t callback that starts an accept
 * check with the player model for each requester; a client sends a Connect packet to its server.
 * PollUpdate, called each frame, settles finished checks by accepting the session, replying Accept
 * and recording the player. It then reads packets: Accept connects a client to its server, and
 * Disconnect drops the sender.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks;

/// <summary>
/// The party's connections over Steam P2P sessions: the owner runs the server and each member a
/// client of it. A message is a kind byte and, for a disconnect, a reason byte.
/// </summary>
public class SteamConnectionManager : IConnectionManager
{
    public class StartServerParams : IConnectionInitParams<SteamConnectionManager>
    {
        public SteamNetworkPlayerModel steamNetworkPlayerModel;
    }

    public class ConnectToServerParams : IConnectionInitParams<SteamConnectionManager>
    {
        public CSteamID serverId;
        public SteamNetworkPlayerModel steamNetworkPlayerModel;
    }

    private enum MessageType : byte
    {
        Connect,
        Accept,
        Disconnect
    }

    private record ConnectedPlayer(CSteamID id, string userId, string userName) : IBeatSaberConnectedPlayer;

    private SteamNetworkPlayerModel _playerModel;
    private Callback<P2PSessionRequest_t> _sessionRequestCallback;
    /// <summary>
    /// Filled by the session-request callback while Steam callbacks run, and emptied by PollUpdate
    /// as each check finishes. A repeated request from one id adds a second entry.
    /// </summary>
    private readonly List<(CSteamID id, Task<bool> accept)> _sessionRequests = new List<(CSteamID, Task<bool>)>();
    private readonly List<ConnectedPlayer> _connectedPlayers = new List<ConnectedPlayer>();

    public event System.Action<IBeatSaberConnectedPlayer> onConnectedEvent;
    public event System.Action<IBeatSaberConnectedPlayer> onDisconnectedEvent;
    public bool isServer { get; private set; }
    public bool isClient { get; private set; }
    public bool isConnectedOrConnecting { get; private set; }

    public bool Init<T>(IConnectionInitParams<T> initParams) where T : IConnectionManager
    {
        if (initParams is StartServerParams startServerParams)
        {
            _playerModel = startServerParams.steamNetworkPlayerModel;
            _sessionRequestCallback = Callback<P2PSessionRequest_t>.Create(request =>
                _sessionRequests.Add((request.m_steamIDRemote, _playerModel.ShouldAcceptConnectionFromPlayer(request.m_steamIDRemote))));
            isServer = true;
        }
        else if (initParams is ConnectToServerParams connectToServerParams)
        {
            _playerModel = connectToServerParams.steamNetworkPlayerModel;
            isClient = true;
            // The client stays only connecting until an Accept packet arrives. This Connect packet
            // opens the session, whose request reaches the server's callback; the server later
            // reads the packet without acting on it.
            Send(connectToServerParams.serverId, (byte) MessageType.Connect);
        }
        else
        {
            return false;
        }

        isConnectedOrConnecting = true;
        return true;
    }

    public void PollUpdate()
    {
        // The accept checks are finished here, on the frame loop, not in their continuations.
        foreach (var request in _sessionRequests.ToArray())
        {
            // Unfinished checks wait for a later frame, and the ToArray copy lets the loop remove
            // entries. A faulted or canceled check also counts as completed, and reading Result
            // then throws.
            if (!request.accept.IsCompleted)
            {
                continue;
            }

            _sessionRequests.Remove(request);
            if (request.accept.Result)
            {
                // Accepting first makes the client's waiting packets readable. A declined request
                // is closed instead, which drops its queued packets.
                SteamNetworking.AcceptP2PSessionWithUser(request.id);
                Send(request.id, (byte) MessageType.Accept);
                Connected(request.id);
            }
            else
            {
                SteamNetworking.CloseP2PSessionWithUser(request.id);
            }
        }

        while (isConnectedOrConnecting && SteamNetworking.IsP2PPacketAvailable(out var size))
        {
            var message = new byte[size];
            SteamNetworking.ReadP2PPacket(message, size, out _, out var remote);
            // Accept counts only on a client. Any other kind, Connect included, falls through both
            // branches.
            if (message[0] == (byte) MessageType.Accept && isClient)
            {
                Connected(remote);
            }
            else if (message[0] == (byte) MessageType.Disconnect)
            {
                // A client is done once its server is gone.
                isConnectedOrConnecting = isServer;
                Disconnected(remote);
            }
        }
    }

    public void DisconnectPlayer(IBeatSaberConnectedPlayer connectedPlayer, DisconnectedReason reason)
    {
        // The cast throws InvalidCastException for a player that another manager created.
        var id = ((ConnectedPlayer) connectedPlayer).id;
        // The second byte is the DisconnectedReason value, for example 1 for Kicked. The player is
        // removed and the event raised at once, without waiting for a reply.
        Send(id, (byte) MessageType.Disconnect, (byte) reason);
        Disconnected(id);
    }

    public void Disconnect(DisconnectedReason reason)
    {
        isConnectedOrConnecting = false;
        _sessionRequestCallback?.Unregister();
        _sessionRequests.Clear();
        // A client's list holds its server, so a disconnecting client tells the server too. The
        // copy is needed because DisconnectPlayer removes entries from the list.
        foreach (var connectedPlayer in _connectedPlayers.ToArray())
        {
            DisconnectPlayer(connectedPlayer, reason);
        }
    }

    private void Connected(CSteamID id)
    {
        // userId is the SHA-256 hex of "Steam:" plus the id's text; for id 2 that is "Steam:2".
        var connectedPlayer = new ConnectedPlayer(id, BeatSaberNetworkUtility.GetHashedUserId(id.ToString(), AuthenticationToken.PlatformType.Steam), _playerModel.GetUserName(id));
        _connectedPlayers.Add(connectedPlayer);
        onConnectedEvent?.Invoke(connectedPlayer);
    }

    private void Disconnected(CSteamID id)
    {
        SteamNetworking.CloseP2PSessionWithUser(id);
        var connectedPlayer = _connectedPlayers.Find(player => player.id == id);
        if (connectedPlayer != null)
        {
            _connectedPlayers.Remove(connectedPlayer);
            onDisconnectedEvent?.Invoke(connectedPlayer);
        }
    }

    private static void Send(CSteamID id, params byte[] message)
    {
        SteamNetworking.SendP2PPacket(id, message, (uint) message.Length, EP2PSend.k_EP2PSendReliable);
    }
}
