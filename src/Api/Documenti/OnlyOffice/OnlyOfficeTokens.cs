using System.Text.Json;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Api.Documenti.OnlyOffice;

// Decodes signed OnlyOffice file tokens and checks their expiry.
public static class OnlyOfficeTokens
{
    // Decode a signed token WITHOUT checking its expiry — used when a token is
    // merely presented (edit callback); the expiry rule lives in
    // IsExpired/AcceptsSave.
    public static bool TryReadSigned(string? t, string? secret, out OnlyOfficeFileToken? token)
    {
        // token is set to null up front so a failed decode never leaves a stale value behind.
        token = null;
        // Both checks must pass: the signature and payload first, then the token shape.
        return OnlyOfficeJwt.TryDecode(t, secret, out JsonElement payload)
               && OnlyOfficeFileToken.TryFrom(payload, out token);
    }

    // Signed AND not expired — the read paths (open, download).
    public static bool TryReadValid(string? t, string? secret, DateTimeOffset now, out OnlyOfficeFileToken? token) =>
        TryReadSigned(t, secret, out token) && !IsExpired(token, now);

    // A token without an expiry (Exp 0) never expires.
    public static bool IsExpired(OnlyOfficeFileToken token, DateTimeOffset now) =>
        token.Exp > 0 && token.Exp < now.ToUnixTimeSeconds();
}
