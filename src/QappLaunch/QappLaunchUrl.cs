using System;
using System.Globalization;
using System.Text.Json;

namespace Syrilio.QappLaunch;

public static class QappLaunchUrl
{
    /// <summary>Lanciabile = ha un WebUrl utilizzabile (null/blank → no-WebUrl).</summary>
    public static bool IsLaunchable(string? webUrl) => !string.IsNullOrWhiteSpace(webUrl);

    /// <summary>Separatore dell'Uri: se WebUrl contiene già '?' si aggiunge con &,
    /// altrimenti con ?.</summary>
    public static string Separator(string webUrl) => webUrl.Contains('?') ? "&" : "?";

    /// <summary>Url di lancio: WebUrl + separatore + CMD=LOGIN&TKN=.</summary>
    public static string ComposeLogin(string webUrl, string token)
        => $"{webUrl}{Separator(webUrl)}CMD=LOGIN&TKN={token}";

    /// <summary>Url F5 del comando: WebUrl + separatore + CMD=LOGIN&TKN= + &QAPP_CMD= +
    /// &MAIN_ID= + &mode=N.</summary>
    public static string ComposeCommand(string webUrl, string token, string urlCommand, string mainId)
        => $"{ComposeLogin(webUrl, token)}&QAPP_CMD={urlCommand}&MAIN_ID={mainId}&mode=N";

    /// <summary>urlCommand dal blob cmd_params — null/vuoto/non
    /// parsabile → "".</summary>
    public static string ExtractUrlCommand(string? cmdParamsJson)
    {
        if (string.IsNullOrWhiteSpace(cmdParamsJson)) return "";
        try
        {
            using var doc = JsonDocument.Parse(cmdParamsJson);
            var root = doc.RootElement;
            // A root that is an array or a scalar yields "", the same as a missing urlCommand or
            // one that is not a string.
            if (root.ValueKind != JsonValueKind.Object) return "";
            return root.TryGetProperty("urlCommand", out var uc) && uc.ValueKind == JsonValueKind.String
                ? uc.GetString() ?? "" : "";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>MAIN_ID del comando: id_query del commando + "_" +
    /// id_utente della sessione.</summary>
    public static string ComposeMainId(int idQuery, int userId)
        => idQuery.ToString(CultureInfo.InvariantCulture) + "_" + userId.ToString(CultureInfo.InvariantCulture);
}
