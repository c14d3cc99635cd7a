/*
 * Converts a UrlTokenConfig to and from a flat JSON object with uppercase keys, storing booleans
 * as the integers 0/1. Serialize writes every config field plus MAIN_ID. Parse starts from
 * UrlTokenConfig.Defaults() and overlays each key it can read, so blank, invalid or non-object
 * input gives the defaults instead of an error. ForCopy edits stored JSON directly, so keys it
 * does not touch, including unknown ones, survive unchanged. Serialize and ForCopy both write
 * through the shared Opts.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syrilio.Evento;

/// <summary>
/// (De)serializzazione di <c>QBW_URL_TOKENS.INFO_CONTENT</c>: JSON puro,
/// chiavi in maiuscolo tipo parametri URL, booleani 0/1.
/// </summary>
public static class UrlTokenInfoContent
{
    /// <summary>
    /// WriteIndented = false keeps the output compact, which matters because
    /// UrlTokenRules.SerializeChecked rejects output longer than its character limit.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        // unsafe-relaxed: i testi con lettere accentate restano leggibili
        // — resta comunque JSON valido.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    /// Flags go through B as 0/1 and strings are written as given, so a null RedirectUrl or
    /// CustomSlug becomes a JSON null; Parse reads that back as null.
    /// </summary>
    public static string Serialize(UrlTokenConfig c, int mainId)
    {
        var o = new JsonObject
        {
            ["CUSTOMDATA_VIEW_MODE"] = c.CustomdataViewMode,
            ["HIDE_DISPOSIZIONI"] = B(c.HideDisposizioni),
            ["HIDE_TITOLO"] = B(c.HideTitolo),
            ["ALLOW_EDIT_READONLY_FIELDS"] = B(c.AllowEditReadonlyFields),
            ["POSITION_BUTTON_CREA_EVENTO"] = c.PositionButtonCreaEvento,
            ["CUSTOM_DATA_WORDING"] = c.CustomDataWording,
            ["REDIRECT_URL"] = c.RedirectUrl,
            ["DISPLAY_LOGO"] = B(c.DisplayLogo),
            ["CONTENUTO_MESSAGGIO_CONFERMA"] = c.ContenutoMessaggioConferma,
            ["HIDE_AMBITO"] = B(c.HideAmbito),
            ["ALLOW_DOCUMENTS_UPLOAD"] = B(c.AllowDocumentsUpload),
            ["GUID_INFO_DESCRIPTION_TEXT"] = c.GuidInfoDescriptionText,
            ["SECOND_WIZARD_STEP_TITLE"] = c.SecondWizardStepTitle,
            ["HIDE_TIPOLOGIA"] = B(c.HideTipologia),
            ["CREA_EVENTO_BUTTON_CAPTION"] = c.CreaEventoButtonCaption,
            ["CONSULTAZIONE_PUBLIC_INFO_DESCRIPTION"] = c.ConsultazionePublicInfoDescription,
            ["TITOLO_MESSAGGIO_CONFERMA"] = c.TitoloMessaggioConferma,
            ["VISUALIZZA_ISTRUZIONI"] = B(c.VisualizzaIstruzioni),
            ["FIRST_WIZARD_STEP_TITLE"] = c.FirstWizardStepTitle,
            ["ALLOW_CHANGE_DATE"] = B(c.AllowChangeDate),
            ["CONSULTAZIONE_PUBLIC_INFO_TITLE"] = c.ConsultazionePublicInfoTitle,
            ["MAIN_ID"] = mainId,
            ["CHIUSURA_AUTOMATICA"] = B(c.ChiusuraAutomatica),
            ["EVENTO_CLOSURE_ESITO"] = c.EventoClosureEsito,
            ["ANONYMOUS_LOGIN"] = B(c.AnonymousLogin),
            ["CUSTOM_SLUG"] = c.CustomSlug,
            ["LOGIN_PAGE_TITLE"] = c.LoginPageTitle,
        };
        // Keys come out in the insertion order above.
        return o.ToJsonString(Opts);
    }

    /// <summary>
    /// Parsing indulgente: su contenuto illeggibile torna i default in modo
    /// da poter comunque rigenerare un JSON pulito al primo salvataggio.
    /// </summary>
    public static UrlTokenConfig Parse(string? json)
    {
        // The defaults are both the fallback result and the base for each key that is absent or
        // unreadable.
        var d = UrlTokenConfig.Defaults();
        if (string.IsNullOrWhiteSpace(json)) return d;
        JsonNode? node;
        // Only invalid JSON is caught here; the result is the defaults, not an error.
        try { node = JsonNode.Parse(json); } catch (JsonException) { return d; }
        // Valid JSON that is an array or a scalar also falls back to the defaults.
        if (node is not JsonObject o) return d;
        // MAIN_ID is not read back, because the config does not carry it. RedirectUrl and
        // CustomSlug ignore the defaults and become null when absent or not a string.
        return d with
        {
            CustomdataViewMode = Str(o, "CUSTOMDATA_VIEW_MODE", d.CustomdataViewMode),
            HideDisposizioni = Flag(o, "HIDE_DISPOSIZIONI", d.HideDisposizioni),
            HideTitolo = Flag(o, "HIDE_TITOLO", d.HideTitolo),
            HideTipologia = Flag(o, "HIDE_TIPOLOGIA", d.HideTipologia),
            HideAmbito = Flag(o, "HIDE_AMBITO", d.HideAmbito),
            AllowEditReadonlyFields = Flag(o, "ALLOW_EDIT_READONLY_FIELDS", d.AllowEditReadonlyFields),
            AllowChangeDate = Flag(o, "ALLOW_CHANGE_DATE", d.AllowChangeDate),
            AllowDocumentsUpload = Flag(o, "ALLOW_DOCUMENTS_UPLOAD", d.AllowDocumentsUpload),
            VisualizzaIstruzioni = Flag(o, "VISUALIZZA_ISTRUZIONI", d.VisualizzaIstruzioni),
            PositionButtonCreaEvento = Str(o, "POSITION_BUTTON_CREA_EVENTO", d.PositionButtonCreaEvento),
            CustomDataWording = Str(o, "CUSTOM_DATA_WORDING", d.CustomDataWording),
            CreaEventoButtonCaption = Str(o, "CREA_EVENTO_BUTTON_CAPTION", d.CreaEventoButtonCaption),
            TitoloMessaggioConferma = Str(o, "TITOLO_MESSAGGIO_CONFERMA", d.TitoloMessaggioConferma),
            ContenutoMessaggioConferma = Str(o, "CONTENUTO_MESSAGGIO_CONFERMA", d.ContenutoMessaggioConferma),
            GuidInfoDescriptionText = Str(o, "GUID_INFO_DESCRIPTION_TEXT", d.GuidInfoDescriptionText),
            FirstWizardStepTitle = Str(o, "FIRST_WIZARD_STEP_TITLE", d.FirstWizardStepTitle),
            SecondWizardStepTitle = Str(o, "SECOND_WIZARD_STEP_TITLE", d.SecondWizardStepTitle),
            ConsultazionePublicInfoTitle = Str(o, "CONSULTAZIONE_PUBLIC_INFO_TITLE", d.ConsultazionePublicInfoTitle),
            ConsultazionePublicInfoDescription = Str(o, "CONSULTAZIONE_PUBLIC_INFO_DESCRIPTION", d.ConsultazionePublicInfoDescription),
            RedirectUrl = StrOrNull(o, "REDIRECT_URL"),
            DisplayLogo = Flag(o, "DISPLAY_LOGO", d.DisplayLogo),
            ChiusuraAutomatica = Flag(o, "CHIUSURA_AUTOMATICA", d.ChiusuraAutomatica),
            EventoClosureEsito = Str(o, "EVENTO_CLOSURE_ESITO", d.EventoClosureEsito),
            AnonymousLogin = Flag(o, "ANONYMOUS_LOGIN", d.AnonymousLogin),
            CustomSlug = StrOrNull(o, "CUSTOM_SLUG"),
            LoginPageTitle = Str(o, "LOGIN_PAGE_TITLE", d.LoginPageTitle),
        };
    }

    /// <summary>
    /// Copia per ramo: MAIN_ID verso il ramo destinazione, e via il CUSTOM_SLUG
    /// del ramo sorgente.
    /// </summary>
    public static string ForCopy(string infoContent, int targetId)
    {
        // Unlike Parse, this is strict: invalid JSON throws from JsonNode.Parse, and a literal
        // null or any non-object throws the JsonException below.
        var o = JsonNode.Parse(infoContent) as JsonObject
            ?? throw new JsonException("QBW_URL_TOKENS.INFO_CONTENT is not a JSON object.");
        // Overwrites MAIN_ID with the target id and leaves every other key as stored.
        o["MAIN_ID"] = targetId;
        // Removing a key that is not there does nothing.
        o.Remove("CUSTOM_SLUG");
        return o.ToJsonString(Opts);
    }

    private static int B(bool v) => v ? 1 : 0;

    /// <summary>
    /// Accepts a JSON boolean, an integer, or a string holding an integer. For example, 1 gives
    /// true, 2 gives true, "0" gives false, and "yes" or 1.5 give def.
    /// </summary>
    private static bool Flag(JsonObject o, string key, bool def)
    {
        if (o.TryGetPropertyValue(key, out var n) && n is JsonValue v)
        {
            if (v.TryGetValue<bool>(out var b)) return b;
            if (v.TryGetValue<int>(out var i)) return i != 0;
            if (v.TryGetValue<string>(out var s) && int.TryParse(s, out var si)) return si != 0;
        }
        return def;
    }

    /// <summary>
    /// Only a real JSON string is taken. A number gives def, while an empty string is kept as it
    /// is.
    /// </summary>
    private static string Str(JsonObject o, string key, string def)
    {
        if (o.TryGetPropertyValue(key, out var n) && n is JsonValue v
            && v.TryGetValue<string>(out var s) && s is not null) return s;
        return def;
    }

    /// <summary>
    /// Has no default: an absent key, a JSON null or a non-string value all give null.
    /// </summary>
    private static string? StrOrNull(JsonObject o, string key)
    {
        if (o.TryGetPropertyValue(key, out var n) && n is JsonValue v
            && v.TryGetValue<string>(out var s)) return s;
        return null;
    }
}
