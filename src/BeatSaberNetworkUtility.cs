using System.Security.Cryptography;
using System.Text;

public struct AuthenticationToken
{
    public enum PlatformType
    {
        Steam
    }
}

public static class BeatSaberNetworkUtility
{
    /// <summary>
    /// A stable SHA-256 hash of the platform and the platform's user id.
    /// </summary>
    public static string GetHashedUserId(string userId, AuthenticationToken.PlatformType platformType)
    {
        return System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(platformType + ":" + userId)));
    }
}
