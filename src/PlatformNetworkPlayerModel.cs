/*
 * Defines the player-model contract the party screen uses, and a base class that holds a party's
 * settings and an optional connected-player manager. CreatePartyConnection stores the settings
 * from a CreatePartyConfig. A subclass then calls CreateConnectedPlayerManager to build and wrap a
 * connection manager, which Update polls. The manager's connect and disconnect events reach the
 * PlayerConnected and PlayerDisconnected hooks, and a client that loses its connection ends the
 * party through DestroyPartyConnection.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What the party screen's UI uses of the player model.
/// </summary>
public interface INetworkPlayerModel
{
    int currentPartySize { get; }
    bool localPlayerIsPartyOwner { get; }
    INetworkPlayer localPlayer { get; }
    IEnumerable<INetworkPlayer> partyPlayers { get; }
    IEnumerable<INetworkPlayer> otherPlayers { get; }
    bool discoveryEnabled { get; set; }
    event System.Action<int> partySizeChangedEvent;
    event System.Action<INetworkPlayerModel> partyChangedEvent;
    event System.Action<INetworkPlayer> inviteRequestedEvent;
    bool CreatePartyConnection<T>(INetworkPlayerModelPartyConfig<T> createConfig);
    void DestroyPartyConnection();
}

/// <summary>
/// The config of a party for the player model type T.
/// </summary>
public interface INetworkPlayerModelPartyConfig<T>
{
}

/// <summary>
/// What every platform's player model shares: the party's settings, and the connected-player
/// manager that joins the party's members to its owner's server.
/// </summary>
public abstract class PlatformNetworkPlayerModel : MonoBehaviour
{
    public class CreatePartyConfig : INetworkPlayerModelPartyConfig<INetworkPlayerModel>
    {
        public GameplayServerConfiguration configuration;
        public BeatmapLevelSelectionMask selectionMask;
    }

    public abstract int currentPartySize { get; }
    public abstract bool localPlayerIsPartyOwner { get; }
    public abstract event System.Action<int> partySizeChangedEvent;
    public abstract event System.Action<INetworkPlayerModel> partyChangedEvent;
    public abstract event System.Action<INetworkPlayer> inviteRequestedEvent;

    /// <summary>
    /// Each read calls GetPartyPlayers again, so callers see the subclass's current list rather
    /// than a snapshot.
    /// </summary>
    public IEnumerable<INetworkPlayer> partyPlayers => GetPartyPlayers();
    public IEnumerable<INetworkPlayer> otherPlayers => GetOtherPlayers();
    public bool discoveryEnabled { get; set; }
    public GameplayServerConfiguration configuration { get; private set; }
    public BeatmapLevelSelectionMask selectionMask { get; private set; }

    protected ConnectedPlayerManager connectedPlayerManager { get; private set; }
    /// <summary>
    /// Null while no manager exists, which makes isServer, isClient and isConnectedOrConnecting
    /// read false.
    /// </summary>
    private IConnectionManager connectionManager => connectedPlayerManager?.GetConnectionManager<IConnectionManager>();
    protected bool isServer => connectionManager?.isServer ?? false;
    protected bool isClient => connectionManager?.isClient ?? false;
    protected bool isConnectedOrConnecting => connectionManager?.isConnectedOrConnecting ?? false;

    protected PlatformNetworkPlayerModel()
    {
        // Adds through the subclass's event implementation, so every party-size change reaches the
        // PartySizeChanged hook without the subclass subscribing.
        partySizeChangedEvent += PartySizeChanged;
    }

    protected abstract IEnumerable<INetworkPlayer> GetPartyPlayers();
    protected abstract IEnumerable<INetworkPlayer> GetOtherPlayers();

    public virtual bool CreatePartyConnection<T>(INetworkPlayerModelPartyConfig<T> createConfig)
    {
        // Any config that is not a CreatePartyConfig, null included, returns false and leaves the
        // stored settings unchanged.
        if (!(createConfig is CreatePartyConfig partyConfig))
        {
            return false;
        }

        // Only the settings are stored here, so a true result does not mean a connection exists
        // yet.
        configuration = partyConfig.configuration;
        selectionMask = partyConfig.selectionMask;
        return true;
    }

    public virtual void DestroyPartyConnection()
    {
        // Dropped before the disconnect, so the disconnect events it raises do not end the party
        // a second time.
        var manager = connectedPlayerManager;
        connectedPlayerManager = null;
        manager?.Disconnect(DisconnectedReason.UserInitiated);
    }

    protected virtual void Start()
    {
    }

    protected virtual void Update()
    {
        // Nothing is polled before CreateConnectedPlayerManager succeeds or after
        // DestroyPartyConnection clears the field.
        connectedPlayerManager?.PollUpdate();
    }

    protected bool CreateConnectedPlayerManager<T>(IConnectionInitParams<T> initParams) where T : IConnectionManager, new()
    {
        var manager = new T();
        // On a failed Init the new manager is dropped, and any manager already held stays in
        // place.
        if (!manager.Init(initParams))
        {
            return false;
        }

        connectedPlayerManager = new ConnectedPlayerManager(manager);
        connectedPlayerManager.playerConnectedEvent += PlayerConnected;
        connectedPlayerManager.playerDisconnectedEvent += HandlePlayerDisconnected;
        return true;
    }

    private void HandlePlayerDisconnected(IBeatSaberConnectedPlayer connectedPlayer)
    {
        PlayerDisconnected(connectedPlayer);

        // A client whose server is gone, kicked or left by its owner, leaves the party.
        if (isClient && !isConnectedOrConnecting)
        {
            // DestroyPartyConnection clears the field before disconnecting, so any disconnect
            // event raised during that call sees isClient false and skips this branch.
            DestroyPartyConnection();
        }
    }

    protected virtual void PlayerConnected(IBeatSaberConnectedPlayer connectedPlayer)
    {
    }

    protected virtual void PlayerDisconnected(IBeatSaberConnectedPlayer connectedPlayer)
    {
    }

    protected virtual void PartySizeChanged(int currentPartySize)
    {
    }
}
