using OculusStudios.Platform.Core;
using Steamworks;

namespace OculusStudios.Platform.Core
{
    public interface IPlatform
    {
        /// <summary>
        /// Null when nobody is signed in.
        /// </summary>
        PlatformUser user { get; }
    }

    public record PlatformUser(ulong userId);
}

/// <summary>
/// The platform on Steam: its user is the Steam user signed in when it is made.
/// </summary>
public class SteamPlatform : IPlatform
{
    public PlatformUser user { get; } = SteamAPI.Init() ? new PlatformUser(SteamUser.GetSteamID().m_SteamID) : null;
}

/// <summary>
/// One Steam API call: the callback runs once, with the result and whether it failed, when
/// SteamAPI.RunCallbacks delivers it.
/// </summary>
public class SteamAsyncRequest<T>
{
    private CallResult<T> _callResult;

    public void MakeRequest(SteamAPICall_t call, System.Action<T, bool> onResult)
    {
        _callResult = CallResult<T>.Create(onResult);
        _callResult.Set(call);
    }
}
