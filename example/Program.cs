/*
 * Runs a two-game party scenario over the in-memory Steam: users 1, 2 and 3 are registered and
 * user 1 befriends the other two. Each Game builds a SteamNetworkPlayerModel, injects a
 * SteamPlatform through a DiContainer and invokes the model's private Start by reflection. Because
 * every Steam call acts for whoever SteamStandIn logged in last, the constructor, Frame and the
 * model property each log their game's user in before touching the model.
 */
using System;
using System.Linq;
using System.Reflection;
using OculusStudios.Platform.Core;
using Steamworks;
using Zenject;

/// <summary>
/// One game as Unity runs it, for one Steam user: the model made, injected and started, then run a
/// frame at a time. Each game has its own Steam client, so each use of the model logs its user in.
/// </summary>
public class Game
{
    private readonly ulong _steamId;
    private readonly SteamNetworkPlayerModel _model = new SteamNetworkPlayerModel();

    public SteamNetworkPlayerModel model
    {
        get
        {
            SteamStandIn.LogIn(_steamId);
            return _model;
        }
    }

    public Game(ulong steamId)
    {
        _steamId = steamId;
        // The SteamPlatform built below reads SteamAPI.Init and the Steam id while it is
        // constructed. The login must therefore come first, or the platform's user would be
        // another game's or null.
        SteamStandIn.LogIn(steamId);
        var container = new DiContainer();
        container.BindInstance<IPlatform>(new SteamPlatform());
        container.Inject(_model);
        _model.discoveryEnabled = true;
        CallUnity("Start");
    }

    public void Frame()
    {
        SteamStandIn.LogIn(_steamId);
        // RunCallbacks delivers only the logged-in user's queue. The login above therefore decides
        // whose callbacks reach this model before Update runs.
        SteamAPI.RunCallbacks();
        CallUnity("Update");
    }

    private void CallUnity(string message)
    {
        // GetMethod finds only a non-public instance method. If the model has none by that name,
        // it returns null and Invoke throws NullReferenceException.
        typeof(SteamNetworkPlayerModel).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_model, null);
    }
}

public static class Program
{
    public static void Main()
    {
        SteamStandIn.AddUser(1, "Alice", EPersonaState.k_EPersonaStateOnline);
        SteamStandIn.AddUser(2, "Bob", EPersonaState.k_EPersonaStateOnline);
        SteamStandIn.AddUser(3, "Carol", EPersonaState.k_EPersonaStateOffline);
        SteamStandIn.Befriend(1, 2);
        SteamStandIn.Befriend(1, 3);
        var alice = new Game(1);
        var bob = new Game(2);
        bob.model.inviteRequestedEvent += inviter =>
        {
            Console.WriteLine($"Bob: invite from {inviter.userName}, accepted");
            inviter.SendInviteResponse(true);
        };

        alice.model.CreatePartyConnection(new PlatformNetworkPlayerModel.CreatePartyConfig
        {
            configuration = new GameplayServerConfiguration(5, DiscoveryPolicy.Public, InvitePolicy.AnyoneCanInvite, GameplayServerMode.Managed, SongSelectionMode.OwnerPicks, GameplayServerControlSettings.All),
            selectionMask = new BeatmapLevelSelectionMask(BeatmapDifficultyMask.All, GameplayModifierMask.All, SongPackMask.all)
        });
        alice.Frame();
        Print("Alice", alice);

        alice.model.otherPlayers.First(player => player.userName == "Bob").Invite();
        // A delivery can queue steps that wait for the recipient's next RunCallbacks. The two
        // games therefore take turns for several frames, so the invite and its response can pass
        // back and forth.
        for (var i = 0; i < 4; i++)
        {
            bob.Frame();
            alice.Frame();
        }
        Print("Alice", alice);
        Print("Bob", bob);
    }

    private static void Print(string name, Game game)
    {
        Console.WriteLine($"{name}'s party: {string.Join(", ", game.model.partyPlayers.Select(Describe))}");
        Console.WriteLine($"{name}'s other players: {string.Join(", ", game.model.otherPlayers.Select(Describe))}");
    }

    private static string Describe(INetworkPlayer player)
    {
        return player.userName + (player.isMe ? " (me)" : "") + (player.connectedPlayer != null ? " (connected)" : "");
    }
}
