/// <summary>
/// A player as the party screen shows it: the local player, a party member or a friend.
/// </summary>
public interface INetworkPlayer
{
    string userId { get; }
    string userName { get; }
    bool isMe { get; }
    IBeatSaberConnectedPlayer connectedPlayer { get; }
    int currentPartySize { get; }
    BeatmapLevelSelectionMask selectionMask { get; }
    GameplayServerConfiguration configuration { get; }
    bool isPartyOwner { get; }
    bool isMyPartyOwner { get; }
    bool canJoin { get; }
    void Join();
    bool requiresPassword { get; }
    void Join(string password);
    bool isWaitingOnJoin { get; }
    bool canInvite { get; }
    void Invite();
    bool isWaitingOnInvite { get; }
    bool canKick { get; }
    void Kick();
    bool canLeave { get; }
    void Leave();
    bool canBlock { get; }
    void Block();
    bool canUnblock { get; }
    void Unblock();
    void SendJoinResponse(bool accept);
    void SendInviteResponse(bool accept);
}
