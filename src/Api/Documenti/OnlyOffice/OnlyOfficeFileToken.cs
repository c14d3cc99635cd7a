using System.Text.Json;

namespace Syrilio.Documenti.OnlyOffice;

/// <summary>
/// Claims of the signed token that the OnlyOffice file, script and callback URLs carry: the
/// document or revision, the stored file and its extension, the user, the edit flag and the
/// expiry in Unix seconds (0 = no expiry).
/// </summary>
public sealed record OnlyOfficeFileToken(
    int IdDocumento, int IdRevisione, int FileId, string Extension, int UserId, bool Edit, long Exp)
{
    /// <summary>JWT payload of the token (signed with <see cref="OnlyOfficeJwt.Sign"/>).</summary>
    public Dictionary<string, object> ToPayload() => new()
    {
        ["doc"] = IdDocumento,
        ["rev"] = IdRevisione,
        ["fid"] = FileId,
        ["ext"] = Extension ?? "",
        ["uid"] = UserId,
        ["edit"] = Edit,
        ["exp"] = Exp,
    };

    /// <summary>Reads a payload written by <see cref="ToPayload"/>; false when a claim is missing
    /// or of another type.</summary>
    public static bool TryFrom(JsonElement payload, out OnlyOfficeFileToken? token)
    {
        token = null;
        if (payload.ValueKind != JsonValueKind.Object
            || !TryInt(payload, "doc", out var doc) || !TryInt(payload, "rev", out var rev)
            || !TryInt(payload, "fid", out var fid) || !TryInt(payload, "uid", out var uid)
            || !payload.TryGetProperty("ext", out var ext) || ext.ValueKind != JsonValueKind.String
            || !payload.TryGetProperty("edit", out var edit) || edit.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !payload.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out var expValue))
            return false;
        token = new OnlyOfficeFileToken(doc, rev, fid, ext.GetString()!, uid, edit.GetBoolean(), expValue);
        return true;
    }

    private static bool TryInt(JsonElement payload, string name, out int value)
    {
        value = 0;
        return payload.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value);
    }
}
