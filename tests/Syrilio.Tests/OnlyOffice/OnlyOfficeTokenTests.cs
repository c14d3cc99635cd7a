/*
 * Covers the signed file token that OnlyOffice URLs carry: round-tripping it, refusing altered or
 * wrongly keyed tokens, expiry, and parsing a payload into `OnlyOfficeFileToken`. The tests also
 * follow `OnlyOfficeEditLease` through a clock-driven timeline and check how `OnlyOfficeConvert`
 * builds requests and reads replies. `TryReadSigned` checks only the signature, while
 * `TryReadValid` also checks expiry against a given time.
 */
using System.Text.Json;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Documenti.OnlyOffice;
using Xunit;

namespace Syrilio.Tests.OnlyOffice;

/// <summary>The signed file token that the OnlyOffice file, script and callback URLs carry, and
/// the edit lease that lets a late save callback through.</summary>
public class OnlyOfficeTokenTests
{
    private const string Secret = "test-secret";

    /// <summary>
    /// The mutable `Now` lets one lease test move time forward between calls without waiting.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void A_signed_token_reads_back_and_is_refused_when_tampered_with_or_signed_with_another_secret()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var token = new OnlyOfficeFileToken(12, 34, 56, "docx", 7, true, now.AddMinutes(30).ToUnixTimeSeconds());
        var signed = OnlyOfficeJwt.Sign(token.ToPayload(), Secret);

        // `TryReadValid` returns a token equal to the original, so every claim survives
        // `ToPayload` followed by parsing.
        Assert.True(OnlyOfficeTokens.TryReadValid(signed, Secret, now, out var read));
        Assert.Equal(token, read);

        Assert.False(OnlyOfficeTokens.TryReadSigned(signed, "other-secret", out _));
        // The forged token keeps the original header and signature but carries the payload of a
        // token whose third value changed from 56 to 99. The signature no longer matches, so it is
        // refused.
        var parts = signed.Split('.');
        var forged = OnlyOfficeJwt.Sign(new OnlyOfficeFileToken(12, 34, 99, "docx", 7, true, token.Exp).ToPayload(), Secret).Split('.');
        Assert.False(OnlyOfficeTokens.TryReadSigned(parts[0] + "." + forged[1] + "." + parts[2], Secret, out _));
        Assert.False(OnlyOfficeTokens.TryReadSigned("not-a-token", Secret, out _));
        // An empty secret is refused even though the token itself is well formed.
        Assert.False(OnlyOfficeTokens.TryReadSigned(signed, "", out _));
    }

    [Fact]
    public void An_expired_token_is_signed_but_not_valid_and_exp_zero_never_expires()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        // Exp is one second before `now`, so the signature checks out but validity fails. With
        // `Exp = 0`, the token is treated as never expiring.
        var expired = new OnlyOfficeFileToken(1, 0, 2, "xlsx", 3, false, now.AddSeconds(-1).ToUnixTimeSeconds());
        var signed = OnlyOfficeJwt.Sign(expired.ToPayload(), Secret);

        Assert.True(OnlyOfficeTokens.TryReadSigned(signed, Secret, out _));
        Assert.False(OnlyOfficeTokens.TryReadValid(signed, Secret, now, out _));
        Assert.False(OnlyOfficeTokens.IsExpired(expired with { Exp = 0 }, now));
    }

    [Fact]
    public void A_payload_missing_a_claim_is_not_a_file_token()
    {
        // Only two claims are present, so `TryFrom` fails and leaves `token` null.
        var payload = JsonSerializer.SerializeToElement(new Dictionary<string, object> { ["doc"] = 1, ["rev"] = 2 });
        Assert.False(OnlyOfficeFileToken.TryFrom(payload, out var token));
        Assert.Null(token);
    }

    [Fact]
    public void The_lease_accepts_a_late_save_only_within_the_grace_after_the_last_ping()
    {
        // Timeline: `Touch` at start. At +5 minutes the editor counts as open. At +31 minutes the
        // token has expired (exp +30) and the editor is no longer open, but a late save is still
        // let through. At +61 minutes the save is refused.
        var start = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var clock = new FixedClock(start);
        var lease = new OnlyOfficeEditLease(clock);
        var token = new OnlyOfficeFileToken(1, 0, 5, "docx", 9, true, start.AddMinutes(30).ToUnixTimeSeconds());

        lease.Touch(token);
        clock.Now = start.AddMinutes(5);
        Assert.True(lease.IsEditorOpen(5, 9));

        clock.Now = start.AddMinutes(31);
        Assert.True(lease.AcceptsSave(token));
        Assert.False(lease.IsEditorOpen(5, 9));

        clock.Now = start.AddMinutes(61);
        Assert.False(lease.AcceptsSave(token));
        // A token for another user whose exp is already past is refused as well.
        Assert.False(lease.AcceptsSave(token with { UserId = 10, Exp = start.AddMinutes(-1).ToUnixTimeSeconds() }));
    }

    [Fact]
    public void The_converter_request_is_signed_without_its_own_token_and_the_answer_is_read_case_insensitively()
    {
        // ".DOC" becomes the filetype "doc", with the dot stripped and lower-cased. The returned
        // token equals the JSON's "token" field, yet the signed payload has no "token" property,
        // so the token does not sign itself.
        var (json, token) = OnlyOfficeConvert.BuildRequest(".DOC", "docx", "k1", "a.doc", "http://127.0.0.1/f", Secret);
        using var doc = JsonDocument.Parse(json);
        Assert.Equal("doc", doc.RootElement.GetProperty("filetype").GetString());
        Assert.Equal(token, doc.RootElement.GetProperty("token").GetString());
        Assert.True(OnlyOfficeJwt.TryDecode(token, Secret, out var payload));
        Assert.False(payload.TryGetProperty("token", out _));
        // With no secret, no token is produced.
        Assert.Null(OnlyOfficeConvert.BuildRequest("doc", "docx", "k", "t", "u", null).Token);

        // "TRUE" is read as true regardless of case. A reply without "error" yields 0.
        var done = OnlyOfficeConvert.ParseResponse("{\"endConvert\":\"TRUE\",\"fileUrl\":\"http://127.0.0.1/out.docx\"}");
        Assert.True(done.EndConvert);
        Assert.Equal(0, done.Error);
        Assert.Equal(-4, OnlyOfficeConvert.ParseResponse("{\"error\":-4}").Error);
        // Legacy ".DOC" maps to "docx". An extension that is already OOXML maps to null.
        Assert.Equal("docx", OnlyOfficeConvert.LegacyToOoxml(".DOC"));
        Assert.Null(OnlyOfficeConvert.LegacyToOoxml("docx"));
    }
}
