/*
 * Holds the editable form of one Altre Anagrafiche record and the rules applied to it before a
 * write. Validate collects errors keyed by camelCase field name: it checks required text and ids
 * first, then the order of the four dates, which it reads through ParseDay. Comparable rewrites
 * those dates as bare days through Day, so a form can be compared with a loaded row whatever time
 * part either one carries. MergedFields maps each property name to its label.
 */
namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// The writable Altre Anagrafiche form: codes, foreign keys, flags, dates
/// and notes of one record.
/// </summary>
public sealed record AltraAnagraficaForm(
    string Cod,
    string Descr,
    int IdTipo,
    int IdStato,
    int? IdReferente,
    int? IdResponsabile,
    int? IdUbicazione,
    string DataAcquisto,
    string DataEntrataFunzione,
    string DataDismissione,
    string DataScadenzaGaranzia,
    string Identificativo,
    string Marca,
    string Modello,
    string Costruttore,
    string MatricolaCostruttore,
    int? AnnoCostruzione,
    string CampoMisura,
    string CriteriAccettabilita,
    string Risoluzione,
    int? IdUsoStrumento,
    bool Immateriale,
    bool BeneUsato,
    bool MarcaturaCe,
    int? IdContoFornitore,
    int? IdContoProprieta,
    string NoteTxt,
    string? NoteBodyHtml = null)
{
    /// <summary>
    /// The row as loaded, when the form came out of a detail read.
    /// </summary>
    public AltraAnagraficaForm? Loaded { get; init; }
}

/// <summary>Validation shared by the write paths.</summary>
public static class AltreAnagraficheRules
{
    /// <summary>The client keys validation errors by camelCase field name.</summary>
    public static Dictionary<string, string> Validate(AltraAnagraficaForm f, bool ubicazioneObbligatoria)
    {
        // An empty dictionary means the form passed; a key holds only the last message written to
        // it, and no check returns early, so every failing field is reported at once.
        var e = new Dictionary<string, string>();
        // Whitespace-only text counts as missing, like null or empty.
        if (string.IsNullOrWhiteSpace(f.Cod))
            e["cod"] = "Codice obbligatorio";
        if (string.IsNullOrWhiteSpace(f.Descr))
            e["descr"] = "Descrizione obbligatoria";
        // Zero counts as unset, so an id must be positive.
        if (f.IdTipo <= 0)
            e["idTipo"] = "Tipo obbligatorio";
        if (f.IdStato <= 0)
            e["idStato"] = "Stato obbligatorio";
        // Nullable ids fail both when absent and when zero or negative.
        if (f.IdReferente is null or <= 0)
            e["idReferente"] = "Referente obbligatorio";
        if (f.IdResponsabile is null or <= 0)
            e["idResponsabile"] = "Responsabile obbligatorio";
        // The pattern binds tighter than &&, so this reads as flag and (null or non-positive);
        // with the flag false, any value passes.
        if (ubicazioneObbligatoria && f.IdUbicazione is null or <= 0)
            e["idUbicazione"] = "Ubicazione obbligatoria";

        // Dates that are empty or do not parse become null and skip every ordering check below, so
        // a malformed date raises no error here.
        var acquisto = ParseDay(f.DataAcquisto);
        var entrata = ParseDay(f.DataEntrataFunzione);
        var dismissione = ParseDay(f.DataDismissione);
        var scadenza = ParseDay(f.DataScadenzaGaranzia);
        // Entry into service may fall on the purchase day; only a purchase after it fails.
        if (acquisto is not null && entrata is not null && acquisto > entrata)
            e["dataEntrataFunzione"] = "La data di entrata in funzione non può precedere la data di acquisto";
        // Unlike the other checks this one is strict: disposal on the very day of purchase fails
        // too.
        if (acquisto is not null && dismissione is not null && acquisto >= dismissione)
            e["dataDismissione"] = "La data di dismissione deve essere successiva alla data di acquisto";
        if (acquisto is not null && scadenza is not null && acquisto > scadenza)
            e["dataScadenzaGaranzia"] = "La scadenza garanzia non può precedere la data di acquisto";
        // Writes the same key as the purchase check above, so when both fail this message replaces
        // that one.
        if (entrata is not null && dismissione is not null && entrata > dismissione)
            e["dataDismissione"] = "La data di dismissione non può precedere l'entrata in funzione";
        return e;
    }

    /// <summary>
    /// The yyyy-MM-dd prefix of a yyyy-MM-ddTHH:mm:ss day box, or null when
    /// the box is empty or not a date.
    /// </summary>
    public static DateTime? ParseDay(string? value)
        => value is { Length: >= 10 } v && (v.Length == 10 || v[10] == 'T')
           && DateTime.TryParseExact(v[..10], "yyyy-MM-dd",
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : null;

    /// <summary>The form as a comparison with the current row: the dates to day boxes,
    /// null when the box is empty or not a date.</summary>
    public static AltraAnagraficaForm Comparable(AltraAnagraficaForm f) =>
        f with
        {
            DataAcquisto = Day(f.DataAcquisto),
            DataEntrataFunzione = Day(f.DataEntrataFunzione),
            DataDismissione = Day(f.DataDismissione),
            DataScadenzaGaranzia = Day(f.DataScadenzaGaranzia)
        };

    /// <summary>
    /// Normalizes a day box to yyyy-MM-dd, dropping anything from the T onward; input that ParseDay
    /// rejects, such as an impossible month, comes back null.
    /// </summary>
    internal static string? Day(string? v)
    {
        var d = ParseDay(v);
        // The invariant culture keeps the text the same under any current culture and matches the
        // format ParseDay reads back.
        return d is null ? null : d.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The merged fields in display order, with their labels.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields =
        new Dictionary<string, string>
        {
            ["Cod"] = "Codice",
            ["Descr"] = "Descrizione",
            ["IdTipo"] = "Tipo",
            ["IdStato"] = "Stato",
            ["IdReferente"] = "Referente",
            ["IdResponsabile"] = "Responsabile",
            ["IdUbicazione"] = "Ubicazione",
            ["DataAcquisto"] = "Acquistato il",
            ["DataEntrataFunzione"] = "Entrata in funzione",
            ["DataDismissione"] = "Dismissione",
            ["DataScadenzaGaranzia"] = "Scadenza garanzia",
            ["Identificativo"] = "Identificativo",
            ["Marca"] = "Marca",
            ["Modello"] = "Modello",
            ["Costruttore"] = "Costruttore",
            ["MatricolaCostruttore"] = "Matricola costruttore",
            ["AnnoCostruzione"] = "Anno di costruzione",
            ["CampoMisura"] = "Campo di misura",
            ["CriteriAccettabilita"] = "Criteri di accettabilità",
            ["Risoluzione"] = "Risoluzione",
            ["IdUsoStrumento"] = "Uso strumento",
            ["Immateriale"] = "Immateriale",
            ["BeneUsato"] = "Bene usato",
            ["MarcaturaCe"] = "Marcatura CE",
            ["IdContoFornitore"] = "Fornitore",
            ["IdContoProprieta"] = "Proprietà",
            ["NoteTxt"] = "Note",
            ["NoteBodyHtml"] = "Note"
        };
}
