/*
 * Tracks the players connected through one IConnectionManager by subscribing to its connect and
 * disconnect events in the constructor, so only events raised after construction are counted. Each
 * event updates the list and is then re-raised as this class's own event. KickPlayer looks a
 * player up in that list by userId and hands it to the connection manager, while PollUpdate and
 * Disconnect pass straight through.
 */
using System.Collections.Generic;

public enum DisconnectedReason
{
    UserInitiated,
    Kicked
}

public interface IBeatSaberConnectedPlayer
{
    /// <summary>
    /// The hashed user id, as INetworkPlayer.userId.
    /// </summary>
    string userId { get; }
    string userName { get; }
}

/// <summary>
/// The params that start a connection manager of type T.
/// </summary>
public interface IConnectionInitParams<T> where T : IConnectionManager
{
}

/// <summary>
/// A transport that connects players: a server and its clients.
/// </summary>
public interface IConnectionManager
{
    event System.Action<IBeatSaberConnectedPlayer> onConnectedEvent;
    event System.Action<IBeatSaberConnectedPlayer> onDisconnectedEvent;
    bool isServer { get; }
    bool isClient { get; }
    bool isConnectedOrConnecting { get; }
    bool Init<T>(IConnectionInitParams<T> initParams) where T : IConnectionManager;
    void PollUpdate();
    void Disconnect(DisconnectedReason reason);
    void DisconnectPlayer(IBeatSaberConnectedPlayer connectedPlayer, DisconnectedReason reason);
}

/// <summary>
/// Keeps the players connected through one connection manager.
/// </summary>
public class ConnectedPlayerManager
{
    private readonly IConnectionManager _connectionManager;
    private readonly List<IBeatSaberConnectedPlayer> _connectedPlayers = new List<IBeatSaberConnectedPlayer>();

    public event System.Action<IBeatSaberConnectedPlayer> playerConnectedEvent;
    public event System.Action<IBeatSaberConnectedPlayer> playerDisconnectedEvent;

    public ConnectedPlayerManager(IConnectionManager connectionManager)
    {
        _connectionManager = connectionManager;
        connectionManager.onConnectedEvent += connectedPlayer =>
        {
            // The list is updated before the event is raised, so a handler that calls KickPlayer
            // already finds the new player.
            _connectedPlayers.Add(connectedPlayer);
            playerConnectedEvent?.Invoke(connectedPlayer);
        };
        connectionManager.onDisconnectedEvent += connectedPlayer =>
        {
            _connectedPlayers.Remove(connectedPlayer);
            playerDisconnectedEvent?.Invoke(connectedPlayer);
        };
    }

    /// <summary>
    /// Gives null when the wrapped manager is not a T.
    /// </summary>
    public T GetConnectionManager<T>() where T : class => _connectionManager as T;

    public void KickPlayer(string userId, DisconnectedReason reason)
    {
        // An unknown userId matches nothing, and the call does nothing. A player leaves the list
        // only when the connection manager raises its disconnect event.
        var connectedPlayer = _connectedPlayers.Find(player => player.userId == userId);
        if (connectedPlayer != null)
        {
            _connectionManager.DisconnectPlayer(connectedPlayer, reason);
        }
    }

    public void PollUpdate() => _connectionManager.PollUpdate();

    public void Disconnect(DisconnectedReason reason) => _connectionManager.Disconnect(reason);
}
