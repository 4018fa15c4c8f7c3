/*
 * Value types for a party's server settings and the levels it allows. The record structs compare
 * by value, and SongPackMask keeps 64 pack bits that convert to and from hex text.
 */
using System.Globalization;

public enum DiscoveryPolicy : byte
{
    Private,
    Public
}

public enum InvitePolicy
{
    AnyoneCanInvite
}

public enum GameplayServerMode
{
    Managed
}

public enum SongSelectionMode
{
    OwnerPicks
}

[System.Flags]
public enum GameplayServerControlSettings
{
    /// <summary>
    /// ~0 sets every bit of the int, so All is -1 and contains any flag.
    /// </summary>
    All = ~0
}

[System.Flags]
public enum BeatmapDifficultyMask : byte
{
    All = byte.MaxValue
}

[System.Flags]
public enum GameplayModifierMask : ushort
{
    All = ushort.MaxValue
}

public readonly record struct GameplayServerConfiguration(int maxPlayerCount, DiscoveryPolicy discoveryPolicy, InvitePolicy invitePolicy, GameplayServerMode gameplayServerMode, SongSelectionMode songSelectionMode, GameplayServerControlSettings gameplayServerControlSettings);

public readonly record struct BeatmapLevelSelectionMask(BeatmapDifficultyMask difficulties, GameplayModifierMask modifiers, SongPackMask songPacks);

/// <summary>
/// A set of song packs, a bit each, written as hex text.
/// </summary>
public readonly struct SongPackMask
{
    private readonly ulong _bits;

    private SongPackMask(ulong bits)
    {
        _bits = bits;
    }

    public static SongPackMask all => new SongPackMask(ulong.MaxValue);

    public string ToShortString() => _bits.ToString("x", CultureInfo.InvariantCulture);

    public static bool TryParse(string text, out SongPackMask songPackMask)
    {
        // Hex digits in either case parse. On failure, such as empty text or more than 16 digits,
        // bits is 0, the out mask is empty and false is returned. all round-trips as
        // "ffffffffffffffff".
        var parsed = ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var bits);
        songPackMask = new SongPackMask(bits);
        return parsed;
    }
}
