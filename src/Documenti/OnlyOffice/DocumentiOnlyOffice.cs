using System.Collections.Generic;
using System.Text.Json;

namespace Syrilio.Documenti.OnlyOffice;

/// <summary>Esito parsato di una chiamata converter (FileConverterTask).</summary>
public sealed record OnlyOfficeConvertResult(bool EndConvert, string? FileUrl, int Error);

/// <summary>Converter OnlyOffice (FileConverterTask): costruzione della richiesta, firmata JWT
/// se è configurato un segreto, e parsing case-insensitive dell'esito.</summary>
public static class OnlyOfficeConvert
{
    /// <summary>Estensione OOXML corrispondente a un formato Office legacy
    /// (doc/xls/ppt); null per tutte le altre.</summary>
    public static string? LegacyToOoxml(string? ext) => (ext ?? "").Trim().TrimStart('.').ToLowerInvariant() switch
    {
        "doc" => "docx",
        "xls" => "xlsx",
        "ppt" => "pptx",
        _ => null,
    };

    /// <summary>Corpo ConvertRequest di FileConverterTask; con segreto l'oggetto porta 'token'.</summary>
    public static (string Json, string? Token) BuildRequest(string fromExt, string toExt,
        string key, string title, string url, string? secret)
    {
        // Both extensions lose their leading dots and are lowercased. Key, title and url are sent
        // unchanged.
        var parametri = new Dictionary<string, object?>
        {
            ["async"] = true,
            ["filetype"] = fromExt.TrimStart('.').ToLowerInvariant(),
            ["outputtype"] = toExt.TrimStart('.').ToLowerInvariant(),
            ["key"] = key,
            ["title"] = title,
            ["url"] = url,
        };
        string? token = null;
        // The token is computed before "token" is added, so the signature covers only the other
        // parameters.
        if (!string.IsNullOrEmpty(secret))
        {
            token = OnlyOfficeJwt.Sign(parametri, secret!);
            parametri["token"] = token;
        }
        return (JsonSerializer.Serialize(parametri), token);
    }

    /// <summary>Esito del converter: error numerico (0 se assente), endConvert true/'true'
    /// case-insensitive, fileUrl.</summary>
    public static OnlyOfficeConvertResult ParseResponse(string json)
    {
        // Invalid JSON throws here and is not caught.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or non-numeric error becomes 0. A number that does not fit Int32, such as 1.5,
        // throws.
        var error = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.Number
            ? errEl.GetInt32() : 0;
        // Only JSON true or the string "true" in any case counts as finished. Everything else
        // means not finished.
        var end = root.TryGetProperty("endConvert", out var endEl)
            && (endEl.ValueKind == JsonValueKind.True
                || (endEl.ValueKind == JsonValueKind.String
                    && string.Equals(endEl.GetString(), "true", System.StringComparison.OrdinalIgnoreCase)));
        // A JSON null gives null. A non-string value throws.
        var fileUrl = root.TryGetProperty("fileUrl", out var urlEl) ? urlEl.GetString() : null;
        return new(end, fileUrl, error);
    }
}
