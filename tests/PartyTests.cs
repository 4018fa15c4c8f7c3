/*
 * Exercises the Steam-based party model end to end: each test builds one Game per user over the
 * shared static SteamStandIn, drives them with Frame calls and Time.Advance, and checks parties,
 * rich presence, lobby data and P2P sessions. Helpers create Alice's lobby, have Bob accept her
 * invite, and find players by user name. Because the Steam calls are static, a step that acts for
 * another user first calls SteamStandIn.LogIn for that user. Every test starts from a reset world
 * of three online users who are all friends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;
using Xunit;

// The Steam stand-in and Unity's clock are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PartyTests
{
    /// <summary>
    /// Steam ids for the three users that the constructor registers; tests add more users with
    /// plain numbers.
    /// </summary>
    private const ulong AliceId = 1, BobId = 2, CarolId = 3;
    /// <summary>
    /// Kept in the same order as the space-joined expected string in the lobby settings test, so
    /// reordering the array breaks that assertion.
    /// </summary>
    private static readonly string[] LobbyDataKeys = { "currentPartySize", "difficulties", "modifiers", "songPacks", "maxPlayerCount", "discoveryPolicy", "invitePolicy", "gameplayServerMode", "songSelectionMode", "gameplayServerControlSettings" };

    /// <summary>
    /// xUnit builds a new instance for each test, so this resets the static Steam state before
    /// every test and leaves Alice, Bob and Carol online and befriended pairwise.
    /// </summary>
    public PartyTests()
    {
        SteamStandIn.Reset();
        SteamStandIn.AddUser(AliceId, "Alice", EPersonaState.k_EPersonaStateOnline);
        SteamStandIn.AddUser(BobId, "Bob", EPersonaState.k_EPersonaStateOnline);
        SteamStandIn.AddUser(CarolId, "Carol", EPersonaState.k_EPersonaStateOnline);
        SteamStandIn.Befriend(AliceId, BobId);
        SteamStandIn.Befriend(AliceId, CarolId);
        SteamStandIn.Befriend(BobId, CarolId);
    }

    /// <summary>
    /// Everything is permissive except the discovery policy and the player cap, which are the only
    /// settings the tests vary.
    /// </summary>
    private static PlatformNetworkPlayerModel.CreatePartyConfig Config(DiscoveryPolicy discoveryPolicy, int maxPlayerCount = 5)
    {
        return new PlatformNetworkPlayerModel.CreatePartyConfig
        {
            configuration = new GameplayServerConfiguration(maxPlayerCount, discoveryPolicy, InvitePolicy.AnyoneCanInvite, GameplayServerMode.Managed, SongSelectionMode.OwnerPicks, GameplayServerControlSettings.All),
            selectionMask = new BeatmapLevelSelectionMask(BeatmapDifficultyMask.All, GameplayModifierMask.All, SongPackMask.all)
        };
    }

    /// <summary>
    /// Frames lets the lobby creation finish, so LobbyOf(AliceId) can be read as soon as this
    /// returns.
    /// </summary>
    private static Game Host(DiscoveryPolicy discoveryPolicy = DiscoveryPolicy.Public)
    {
        var alice = new Game(AliceId);
        Assert.True(alice.model.CreatePartyConnection(Config(discoveryPolicy)));
        Frames(alice);
        return alice;
    }

    // Bob, who accepts every invite, invited by Alice.
    private static Game InvitedBob(Game alice)
    {
        // The handler must be attached before any frames run, or the invite would arrive with
        // nothing to answer it.
        var bob = new Game(BobId);
        bob.model.inviteRequestedEvent += inviter => inviter.SendInviteResponse(true);
        // Player returns null if Alice does not list Bob, and the call would then throw.
        Player(alice, "Bob").Invite();
        // Both games have to be framed, because the invite, Bob's acceptance and his join pass
        // back and forth between them.
        Frames(alice, bob);
        return bob;
    }

    private static void Frames(params Game[] games)
    {
        // Each of the five rounds frames every game once, so one call covers only a bounded number
        // of back-and-forth steps.
        for (var i = 0; i < 5; i++)
        {
            foreach (var game in games)
            {
                game.Frame();
            }
        }
    }

    /// <summary>
    /// Searches the party first and then the other players; SingleOrDefault gives null when nobody
    /// has the name and throws if two players share it.
    /// </summary>
    private static INetworkPlayer Player(Game game, string name) => game.model.partyPlayers.Concat(game.model.otherPlayers).SingleOrDefault(player => player.userName == name);

    /// <summary>
    /// Keeps the model's order, which the tests compare exactly; a member sees themself first, as
    /// in Bob, then Alice.
    /// </summary>
    private static string[] Party(Game game) => game.model.partyPlayers.Select(player => player.userName).ToArray();

    private static string Presence(ulong user, string key) => SteamFriends.GetFriendRichPresence(new CSteamID(user), key);

    /// <summary>
    /// Throws if the presence is missing or not a number, so call it only once a lobby exists.
    /// </summary>
    private static CSteamID LobbyOf(ulong user) => new CSteamID(ulong.Parse(Presence(user, "lobby")));

    /// <summary>
    /// The userId that a connected player is expected to carry: the decimal Steam id hashed for the
    /// Steam platform.
    /// </summary>
    private static string HashedId(ulong user) => BeatSaberNetworkUtility.GetHashedUserId(user.ToString(), AuthenticationToken.PlatformType.Steam);

    /// <summary>
    /// Implements the party config interface without being a CreatePartyConfig, to check that the
    /// model refuses it.
    /// </summary>
    private class OtherConfig : INetworkPlayerModelPartyConfig<INetworkPlayerModel>
    {
    }

    [Fact]
    public void Start_ListsMeInThePartyAndOnlineFriendsAsOthers()
    {
        // With Carol offline and Eve away, only the online Bob and Dave, who is looking to play,
        // are expected among the others.
        SteamStandIn.AddUser(4, "Dave", EPersonaState.k_EPersonaStateLookingToPlay);
        SteamStandIn.AddUser(5, "Eve", EPersonaState.k_EPersonaStateAway);
        SteamStandIn.Befriend(AliceId, 4);
        SteamStandIn.Befriend(AliceId, 5);
        SteamStandIn.SetPersonaState(CarolId, EPersonaState.k_EPersonaStateOffline);

        var alice = new Game(AliceId);

        Assert.Equal(new[] { "Alice" }, Party(alice));
        Assert.True(alice.model.localPlayer.isMe);
        // Sorted first because the order of other players is not part of the check.
        Assert.Equal(new[] { "Bob", "Dave" }, alice.model.otherPlayers.Select(player => player.userName).OrderBy(name => name));
    }

    [Fact]
    public void Start_WithNobodySignedIn_SetsNothingUp()
    {
        // User 99 was never added, so no one is signed in.
        var game = new Game(99);

        Assert.Null(game.model.localPlayer);
        Assert.Empty(game.model.partyPlayers);
        Assert.Empty(game.model.otherPlayers);
    }

    [Fact]
    public void Update_RefreshesFriendsOnlyAfterTenSecondsWithDiscoveryOn()
    {
        SteamStandIn.SetPersonaState(CarolId, EPersonaState.k_EPersonaStateOffline);
        var alice = new Game(AliceId);
        SteamStandIn.SetPersonaState(CarolId, EPersonaState.k_EPersonaStateOnline);
        SteamStandIn.SetPersonaState(BobId, EPersonaState.k_EPersonaStateOffline);

        // A frame straight after start does not refresh, so Carol, who came online later, is still
        // missing.
        alice.Frame();
        Assert.Null(Player(alice, "Carol"));
        alice.model.discoveryEnabled = false;
        // More than ten seconds pass while discovery is off, yet the next frame still refreshes
        // nothing.
        Time.Advance(11);
        alice.Frame();
        Assert.Null(Player(alice, "Carol"));
        // Turning discovery back on refreshes on the next frame with no further wait, which adds
        // Carol and drops Bob, who went offline.
        alice.model.discoveryEnabled = true;
        alice.Frame();
        Assert.NotNull(Player(alice, "Carol"));
        Assert.Null(Player(alice, "Bob"));
    }

    [Fact]
    public void Refresh_ReadsEachFriendsLobbyFromPresence()
    {
        var alice = Host();
        var lobby = LobbyOf(AliceId);
        SteamStandIn.LogIn(BobId);
        // A lobby presence of "0" and one that does not parse are both read as having no lobby.
        SteamFriends.SetRichPresence("lobby", "0");
        SteamStandIn.LogIn(CarolId);
        SteamFriends.SetRichPresence("lobby", "not a number");
        alice.model.Refresh();

        // With no lobby a friend owns its own party of one.
        Assert.True(Player(alice, "Bob").isPartyOwner);
        Assert.True(Player(alice, "Carol").isPartyOwner);

        // Carol must be signed in again here, because the earlier LogIn calls changed which user
        // the Steam calls act for.
        SteamStandIn.LogIn(CarolId);
        SteamMatchmaking.JoinLobby(lobby);
        SteamFriends.SetRichPresence("lobby", lobby.ToString());
        alice.model.Refresh();
        Assert.Equal(new[] { "Alice", "Carol" }, Party(alice));
    }

    [Fact]
    public void CreatePartyConnection_PublishesThePartySettings_AndUpdatesAnExistingLobby()
    {
        var alice = Host(DiscoveryPolicy.Private);
        var lobby = LobbyOf(AliceId);
        Assert.Equal("0", Presence(AliceId, "lobby_joinable"));
        Assert.Equal(ELobbyType.k_ELobbyTypePrivate, SteamStandIn.Lobbies[lobby].type);
        // The lobby data values in LobbyDataKeys order; currentPartySize is 1 for Alice alone and
        // maxPlayerCount is 5, the Config default.
        Assert.Equal("1 255 65535 ffffffffffffffff 5 0 0 0 0 -1", string.Join(" ", LobbyDataKeys.Select(key => SteamMatchmaking.GetLobbyData(lobby, key))));

        // A second call with a live lobby keeps the same lobby id and rewrites its type, joinable
        // presence and data.
        Assert.True(alice.model.CreatePartyConnection(Config(DiscoveryPolicy.Public, 3)));
        Frames(alice);
        Assert.Equal(lobby, LobbyOf(AliceId));
        Assert.Equal("1", Presence(AliceId, "lobby_joinable"));
        Assert.Equal(ELobbyType.k_ELobbyTypePublic, SteamStandIn.Lobbies[lobby].type);
        Assert.Equal("3", SteamMatchmaking.GetLobbyData(lobby, "maxPlayerCount"));
        Assert.Equal("1", SteamMatchmaking.GetLobbyData(lobby, "discoveryPolicy"));
    }

    [Fact]
    public void CreatePartyConnection_RefusesAnotherKindOfConfig()
    {
        var alice = new Game(AliceId);

        Assert.False(alice.model.CreatePartyConnection(new OtherConfig()));
        Frames(alice);
        Assert.Empty(SteamStandIn.Lobbies);
    }

    [Fact]
    public void Invite_OnlyByTheLobbyOwner_WaitsUntilTheJoinOrTimesOut()
    {
        var alice = new Game(AliceId);
        // Before Alice owns a lobby she cannot invite anyone.
        Assert.False(Player(alice, "Carol").canInvite);
        alice.model.CreatePartyConnection(Config(DiscoveryPolicy.Public));
        Frames(alice);

        Player(alice, "Carol").Invite();
        Assert.True(Player(alice, "Carol").isWaitingOnInvite);
        // No frame runs before the next check, so the invite wait is judged against the clock when
        // it is read.
        Time.Advance(121);
        Assert.False(Player(alice, "Carol").isWaitingOnInvite);

        var bob = InvitedBob(alice);
        Assert.False(Player(alice, "Bob").isWaitingOnInvite);
        Assert.Equal(new[] { "Alice", "Bob" }, Party(alice));
        // Bob is only a member, so he cannot invite even though the policy lets anyone invite.
        Assert.False(Player(bob, "Carol").canInvite);
    }

    [Fact]
    public void InviteResponse_AcceptJoinsTheInvitersLobby_DeclineDoesNothing()
    {
        var bob = new Game(BobId);
        var alice = Host(DiscoveryPolicy.Private);
        var accept = false;
        INetworkPlayer inviter = null;
        bob.model.inviteRequestedEvent += player =>
        {
            inviter = player;
            // Shown before the lobby's data has come.
            _ = player.configuration;
            player.SendInviteResponse(accept);
        };

        Player(alice, "Bob").Invite();
        Frames(alice, bob);
        Assert.Equal("Alice", inviter.userName);
        Assert.Equal(DiscoveryPolicy.Private, inviter.configuration.discoveryPolicy);
        // A declined invite leaves Bob in his own party of one.
        Assert.Equal(new[] { "Bob" }, Party(bob));

        accept = true;
        Player(alice, "Bob").Invite();
        Frames(alice, bob);
        Assert.Equal(new[] { "Bob", "Alice" }, Party(bob));
    }

    [Fact]
    public void Join_AFriendsJoinableLobby_RefusedWhenNeitherInvitedNorJoinable()
    {
        var alice = Host(DiscoveryPolicy.Private);
        var bob = new Game(BobId);
        // The lobby is private and Bob holds no invite, so the join is refused and nothing changes
        // after framing.
        Assert.False(Player(bob, "Alice").canJoin);
        Player(bob, "Alice").Join();
        Frames(alice, bob);
        Assert.Equal(new[] { "Bob" }, Party(bob));

        alice.model.CreatePartyConnection(Config(DiscoveryPolicy.Public));
        Frames(alice);
        Player(bob, "Alice").Join();
        // The wait is set as soon as Join is called and is cleared once the join completes.
        Assert.True(Player(bob, "Alice").isWaitingOnJoin);
        Frames(alice, bob);
        Assert.False(Player(bob, "Alice").isWaitingOnJoin);
        Assert.Equal(new[] { "Bob", "Alice" }, Party(bob));
    }

    [Fact]
    public void Join_FromTheOverlaysJoinRequest()
    {
        var alice = Host();
        var bob = new Game(BobId);

        // Posted as a Steam callback for Bob, as the overlay would, and handled during his frames.
        SteamStandIn.Post(BobId, new GameLobbyJoinRequested_t { m_steamIDLobby = LobbyOf(AliceId) });
        Frames(alice, bob);

        Assert.Equal(new[] { "Bob", "Alice" }, Party(bob));
    }

    [Fact]
    public void Join_OfALobbyThatIsGone_ClearsTheWaitAndLeavesThePlayerAlone()
    {
        var alice = Host();
        var bob = new Game(BobId);
        Player(alice, "Bob").Invite();
        // Alice sends the invite before destroying the lobby, so Bob's single frame receives it
        // for a lobby that no longer exists.
        alice.model.DestroyPartyConnection();
        bob.Frame();

        Player(bob, "Alice").Join();
        Assert.True(Player(bob, "Alice").isWaitingOnJoin);
        Frames(bob);
        Assert.False(Player(bob, "Alice").isWaitingOnJoin);
        Assert.Equal(new[] { "Bob" }, Party(bob));
    }

    [Fact]
    public void LobbyUpdates_RebuildTheParty_AndItsSizeFollows()
    {
        var alice = Host();
        var lobby = LobbyOf(AliceId);
        var sizes = new List<int>();
        // Records each size that the event reports, so the last value can be checked after Bob
        // joins.
        alice.model.partySizeChangedEvent += sizes.Add;
        Assert.Equal(new[] { "Alice" }, Party(alice));
        Assert.Equal("1", SteamMatchmaking.GetLobbyData(lobby, "currentPartySize"));

        var bob = InvitedBob(alice);
        Assert.Equal(2, alice.model.currentPartySize);
        Assert.Equal(2, sizes.Last());
        Assert.Equal("2", SteamMatchmaking.GetLobbyData(lobby, "currentPartySize"));
        // Bob reads the size that Alice published in the lobby data.
        Assert.Equal(2, Player(bob, "Alice").currentPartySize);
    }

    [Fact]
    public void Member_ConnectsToTheOwnersServer()
    {
        var alice = Host();
        var bob = InvitedBob(alice);

        var bobOnAlice = Player(alice, "Bob").connectedPlayer;
        var aliceOnBob = Player(bob, "Alice").connectedPlayer;
        // On each side the connected player carries the hashed Steam id and the user name of the
        // other user.
        Assert.Equal((HashedId(BobId), "Bob"), (bobOnAlice.userId, bobOnAlice.userName));
        Assert.Equal((HashedId(AliceId), "Alice"), (aliceOnBob.userId, aliceOnBob.userName));
    }

    [Fact]
    public async Task Server_AcceptsAMemberAtOnce_AndRefusesAStrangerOnceTheRetriesRunOut()
    {
        var alice = Host();
        InvitedBob(alice);
        var check = alice.model.ShouldAcceptConnectionFromPlayer(new CSteamID(BobId));
        // A lobby member is accepted at once, with a task that has already completed.
        Assert.True(check.IsCompleted);
        Assert.True(await check);

        SteamStandIn.LogIn(CarolId);
        // Carol is not in the lobby; her one packet asks Alice for a session that should be
        // refused.
        SteamNetworking.SendP2PPacket(new CSteamID(AliceId), new byte[] { 0 }, 1, EP2PSend.k_EP2PSendReliable);
        for (var i = 0; i < 20; i++)
        {
            alice.Frame();
            // The sleeps let real time pass as well, about a second over twenty frames.
            Thread.Sleep(50);
        }

        Assert.Null(Player(alice, "Carol").connectedPlayer);
        Assert.DoesNotContain(new CSteamID(CarolId), SteamStandIn.Users[new CSteamID(AliceId)].sessions);
        // Signs in as Carol to check that Alice sent her nothing back.
        SteamStandIn.LogIn(CarolId);
        Assert.False(SteamNetworking.IsP2PPacketAvailable(out _));
    }

    [Fact]
    public void Kick_ByTheOwner_DisconnectsTheMemberWhoLeavesTheLobby()
    {
        var alice = Host();
        var bob = InvitedBob(alice);
        // A member cannot kick the owner, so the party stays at two and Bob stays connected.
        Player(bob, "Alice").Kick();
        Frames(alice, bob);
        Assert.Equal(2, alice.model.currentPartySize);
        Assert.NotNull(Player(bob, "Alice").connectedPlayer);

        Player(alice, "Bob").Kick();
        Frames(alice, bob);
        Assert.Equal(new[] { "Alice" }, Party(alice));
        Assert.Equal(new[] { "Bob" }, Party(bob));
        Assert.Null(Player(bob, "Alice").connectedPlayer);
        // Being kicked also clears Bob's lobby presence.
        Assert.Equal("", Presence(BobId, "lobby"));
    }

    [Fact]
    public void Leave_AndTheOwnerEndingTheParty_DisconnectTheMember()
    {
        var alice = Host();
        var bob = InvitedBob(alice);
        // Bob leaves by calling Leave on his own player.
        Player(bob, "Bob").Leave();
        Frames(alice, bob);
        Assert.Equal(new[] { "Alice" }, Party(alice));
        Assert.Null(Player(alice, "Bob").connectedPlayer);

        // Bob's handler still accepts, so a fresh invite brings him back.
        Player(alice, "Bob").Invite();
        Frames(alice, bob);
        Assert.NotNull(Player(bob, "Alice").connectedPlayer);
        // Ending the party disconnects Bob, clears his lobby presence and removes the lobby.
        alice.model.DestroyPartyConnection();
        Frames(alice, bob);
        Assert.Null(Player(bob, "Alice").connectedPlayer);
        Assert.Equal("", Presence(BobId, "lobby"));
        Assert.Empty(SteamStandIn.Lobbies);
    }

    [Fact]
    public void FriendsParty_IsReadFromItsLobbyData()
    {
        Host();
        var bob = new Game(BobId);
        bob.Frame();
        var lobby = LobbyOf(AliceId);
        SteamStandIn.LogIn(CarolId);
        // Carol joins so the lobby has two members.
        SteamMatchmaking.JoinLobby(lobby);
        SteamStandIn.LogIn(AliceId);
        foreach (var key in LobbyDataKeys)
        {
            // Only Alice, the owner, may change the lobby data, so she is signed in again before
            // every key is deleted.
            SteamMatchmaking.DeleteLobbyData(lobby, key);
        }

        var host = Player(bob, "Alice");
        // With the keys deleted, the size is expected to match the two lobby members and the
        // settings to match what Host published.
        Assert.Equal(2, host.currentPartySize);
        Assert.Equal(new GameplayServerConfiguration(5, DiscoveryPolicy.Public, InvitePolicy.AnyoneCanInvite, GameplayServerMode.Managed, SongSelectionMode.OwnerPicks, GameplayServerControlSettings.All), host.configuration);
        Assert.Equal(new BeatmapLevelSelectionMask(BeatmapDifficultyMask.All, GameplayModifierMask.All, SongPackMask.all), host.selectionMask);

        SteamStandIn.LogIn(AliceId);
        SteamMatchmaking.SetLobbyData(lobby, "currentPartySize", "3");
        SteamMatchmaking.SetLobbyData(lobby, "difficulties", "257");
        SteamMatchmaking.SetLobbyData(lobby, "modifiers", "65537");
        SteamMatchmaking.SetLobbyData(lobby, "songPacks", "not hex");
        Assert.Equal(3, host.currentPartySize);
        // 257 is 256 plus 1 and 65537 is 65536 plus 1, so the expected masks of 1 show that only
        // the low 8 and 16 bits count, while song packs that fail to parse as hex stay at all.
        Assert.Equal(new BeatmapLevelSelectionMask((BeatmapDifficultyMask) 1, (GameplayModifierMask) 1, SongPackMask.all), host.selectionMask);
        SteamMatchmaking.SetLobbyData(lobby, "songPacks", "f");
        // Song packs are read as hex, so "f" is accepted and comes back unchanged in short form.
        Assert.Equal("f", host.selectionMask.songPacks.ToShortString());
    }
}
