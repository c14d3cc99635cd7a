using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Mfa;

/// <summary>
/// The long-lived token that lets a remembered device skip the six-digit step. The raw value
/// lives in a cookie; the database row carries only its hash.
/// </summary>
public static class DeviceToken
{
    /// <summary>
    /// 32 random bytes give 43 URL-safe characters once padding is trimmed, fit for a cookie value.
    /// </summary>
    public static string New() => Base64Url(RandomNumberGenerator.GetBytes(32));
    public static byte[] Hash(string token) => SHA256.HashData(Encoding.ASCII.GetBytes(token));

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
