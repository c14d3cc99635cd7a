/*
 * Loads calendar tooltip data for a batch of event ids with three queries that each take the same
 * ids array as an IN list: titles, comma-joined reference labels with their count, and customer
 * contacts. It then merges them per id into EventoPreview records. EventoPreviewText turns those
 * pieces into the short caption and the multi-line info text. The number of round trips stays
 * fixed whatever the batch size. Ids that a query does not return still get an entry, with null or
 * empty parts.
 */
using System.Data;
using Dapper;
using Syrilio.Config;
using static Syrilio.Common.Cols;

namespace Syrilio.Calendar;

/// <summary>
/// Tooltip/preview degli eventi: riferimenti + contatti referenti.
/// Bulk su N eventi con query parametrizzate (IN) — niente N+1 nel loop eventi.
///
///  · riferimenti = i valori del template evento (EVA_TEMPL_REFERENCE). Un valore è
///    mostrato solo se ha PREVIEW_ON_CALENDAR = 'Y' nel template dell'evento E ha
///    PREVIEW_ON_CALENDAR = 'Y' sull'evento.
///  · riferimenti letti solo da MODULE_KORD_ID = 14.
/// </summary>
public class EventoPreviewRepository
{
    // Valore del riferimento in base a KORD_APP.
    internal static readonly string RefValueCase = $"""

        CASE ERT.KORD_APP
          WHEN 5  THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO = ER.ID_FOR_ALL)
          WHEN 7  THEN (SELECT ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'') FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_FOR_ALL)
          WHEN 22 THEN (SELECT ISNULL(COD_CESPITE,'') + ' ' + ISNULL(DESCR_CESPITE,'') FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_FOR_ALL)
          WHEN 4  THEN (SELECT ISNULL(COD_ARTICOLO,'') + ' ' + ISNULL(DESCR_ARTICOLO,'') FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_FOR_ALL)
          WHEN 46 THEN (SELECT ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'') FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_FOR_ALL)
          WHEN 6  THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_FOR_ALL)
          WHEN 38 THEN (SELECT ISNULL(COD_PROGETTO,'') + ' - ' + ISNULL(DESCR_PROGETTO,'') FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_FOR_ALL)
          WHEN 14 THEN (SELECT {Syrilio.Evento.Domain.HiddenClass.MaskedEventoLabel("EVA_TESTATA_EVENTO", "CONVERT(VARCHAR(10), ID_EVENTO) + ' - ' + ISNULL(NRO_EVENTO,'') + ' - ' + ISNULL(DESCR_TITOLO,'')")}
                        FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_FOR_ALL)
        END
        """;

    // Riferimenti distinti (valore + conteggio) per evento, @ids = IN obbligatorio.
    private static readonly string RefsSql = $"""

        WITH R AS (
            SELECT DISTINCT ER.ID_EVENTO, REF_DESCR = {RefValueCase}
            FROM EVA_REFERENCES ER
            INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
            INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = ER.ID_EVENTO
            INNER JOIN EVA_TEMPL_REFERENCE ETR ON ETR.ID_EVA_REFERENCE_TYPES = ERT.ID_EVA_REFERENCE_TYPES
                                              AND ETR.ID_TEMPLATE_EVENTO = ETE.ID_TEMPLATE_EVENTO
                                              AND ETR.PREVIEW_ON_CALENDAR = 'Y'
            WHERE ERT.MODULE_KORD_ID = 14
              AND ETE.PREVIEW_ON_CALENDAR = 'Y'
              AND ER.ID_EVENTO IN @ids
        )
        SELECT R2.ID_EVENTO,
               CNT = COUNT(*),
               REFS = STUFF((SELECT ',' + R1.REF_DESCR FROM R R1 WHERE R1.ID_EVENTO = R2.ID_EVENTO
                             FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)'), 1, 1, '')
        FROM R R2
        WHERE R2.REF_DESCR IS NOT NULL
        GROUP BY R2.ID_EVENTO
        """;

    // Contatti referenti + contatto cliente (indirizzo e recapiti inclusi).
    private const string InfoSql = """

        SELECT ER.ID_EVENTO, ERT.REF_NAME, ERT.ID_EVA_REFERENCE_TYPES,
               GCFA.RAGIONE_SOCIALE AS REF_VALUE,
               HAS_CONTACT   = CASE WHEN ISNULL(ER.ID_CONTATTO, 0) <> 0 THEN 1 ELSE 0 END,
               CONTACT_FOUND = CASE WHEN GC.ID_CONTATTO IS NULL THEN 0 ELSE 1 END,
               GC.COGNOME, GC.NOME,
               INDIRIZZO = CASE WHEN GC.ID_CONTATTO IS NULL THEN GCFA.INDIRIZZO ELSE GCFC.INDIRIZZO END,
               COMUNE    = CASE WHEN GC.ID_CONTATTO IS NULL
                                THEN dbo.sf_ComponiIndirizzo(GCFA.CAP, GCFA.COMUNE, GCFA.COD_PROVINCIA, '', 0, 0)
                                ELSE dbo.sf_ComponiIndirizzo(GCFC.CAP, GCFC.COMUNE, GCFC.COD_PROVINCIA, '', 0, 0) END,
               TELEFONO  = CASE WHEN GC.ID_CONTATTO IS NULL THEN GCFA.TELEFONO ELSE ISNULL(GC.TELEFONO, GCFC.TELEFONO) END,
               CELLULARE = CASE WHEN GC.ID_CONTATTO IS NULL THEN GCFA.CELLULARE ELSE ISNULL(GC.CELLULARE, GCFC.CELLULARE) END,
               E_MAIL    = REPLACE(CASE WHEN GC.ID_CONTATTO IS NULL THEN GCFA.E_MAIL
                                        WHEN ISNULL(GC.E_MAIL, '') = '' THEN GCFC.E_MAIL
                                        ELSE GC.E_MAIL END, ';', '; ')
        FROM EVA_REFERENCES ER
        INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
        INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = ER.ID_EVENTO
        LEFT OUTER JOIN GCF_ANAGRAFICA GCFA ON GCFA.ID_CONTO = ER.ID_FOR_ALL
        LEFT OUTER JOIN GCF_CONTATTI GC ON GC.ID_CONTATTO = ER.ID_CONTATTO AND ISNULL(ER.ID_CONTATTO, 0) <> 0
        LEFT OUTER JOIN GCF_ANAGRAFICA GCFC ON GCFC.ID_CONTO = GC.ID_CONTO
        WHERE ERT.KORD_APP = 5 AND ERT.MODULE_KORD_ID = 14
          AND ETE.PREVIEW_ON_CALENDAR = 'Y'
          AND ER.ID_EVENTO IN @ids
        ORDER BY ER.ID_EVENTO, ERT.ID_EVA_REFERENCE_TYPES
        """;

    /// <summary>
    /// Unlike RefsSql and InfoSql, this query does not check PREVIEW_ON_CALENDAR, so any existing
    /// event in the batch gets its title.
    /// </summary>
    private const string TitoloSql =
        "SELECT ID_EVENTO, DESCR_TITOLO FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO IN @ids";

    public virtual IReadOnlyDictionary<int, EventoPreview> For(
        IDbConnection conn, IReadOnlyCollection<int> eventIds)
    {
        // An empty input returns an empty map without running any query.
        if (eventIds.Count == 0)
            return new Dictionary<int, EventoPreview>();

        // Deduplicates the ids so the IN lists and the final ToDictionary see each id once; for
        // example, [3, 3, 7] becomes [3, 7]. Without this step the last ToDictionary would throw
        // on a repeated key.
        var ids = eventIds.Distinct().ToArray();

        // Each Dapper row is cast to a string-keyed dictionary and keyed by ID_EVENTO; a value
        // that IntOr cannot read lands on key 0.
        var titoli = conn.Query(TitoloSql, new { ids })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .ToDictionary(r => IntOr(r, "ID_EVENTO", 0), r => Str(r, "DESCR_TITOLO"));

        // RefsSql already groups by event, so at most one row arrives per id. REFS is the
        // comma-joined list of that event's distinct reference labels, and CNT counts its distinct
        // non-null labels, which Caption later uses to choose the word order.
        var refs = conn.Query(RefsSql, new { ids })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .ToDictionary(r => IntOr(r, "ID_EVENTO", 0),
                          r => (Str(r, "REFS"), IntOr(r, "CNT", 0)));

        // Several contact rows can belong to one event. GroupBy keeps them in the SQL ORDER BY
        // order, by event and then reference type, and the 1/0 flags become booleans.
        var contacts = conn.Query(InfoSql, new { ids })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .GroupBy(r => IntOr(r, "ID_EVENTO", 0))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<PreviewContact>)g
                .Select(r => new PreviewContact(
                    Str(r, "REF_NAME"), Str(r, "REF_VALUE"),
                    Str(r, "COGNOME"), Str(r, "NOME"),
                    IntOr(r, "HAS_CONTACT", 0) == 1, IntOr(r, "CONTACT_FOUND", 0) == 1,
                    Str(r, "INDIRIZZO"), Str(r, "COMUNE"),
                    Str(r, "TELEFONO"), Str(r, "CELLULARE"), Str(r, "E_MAIL")))
                .ToList());

        // Iterates the requested ids rather than the query results, so each one appears. For
        // example, an id with no references gets null refs, a count of 0 and an empty contact
        // list. NroEvento and Classe are always null here.
        return ids.ToDictionary(
            id => id,
            id => new EventoPreview(
                titoli.GetValueOrDefault(id),
                refs.TryGetValue(id, out var rr) ? rr.Item1 : null,
                refs.TryGetValue(id, out var rc) ? rc.Item2 : 0,
                contacts.GetValueOrDefault(id) ?? Array.Empty<PreviewContact>(), NroEvento: null, Classe: null));
    }

    /// <summary>
    /// Both delegate to the row extension methods brought in by the static import of Cols.
    /// </summary>
    private static string? Str(IDictionary<string, object?> r, string k) => r.Str(k);
    private static int IntOr(IDictionary<string, object?> r, string k, int def) => r.IntOr(k, def);
}

/// <summary>Testo del tooltip ("RefVal - Titolo",
/// "Titolo: …\nRef: val\nIndirizzo: …") con il carattere riga '\n'.</summary>
public static class EventoPreviewText
{
    /// <summary>
    /// With non-blank refs and a non-blank title, a single reference goes first and several go
    /// after. For example, refs "R1", count 1, title "Visita" gives "R1 - Visita", while "R1,R2"
    /// with count 2 gives "Visita - R1,R2". A blank title yields refs alone.
    /// </summary>
    public static string? Caption(string? descr, string? refs, int refCount)
    {
        // Blank refs return descr as passed: untrimmed and possibly null.
        if (string.IsNullOrWhiteSpace(refs)) return descr;
        var d = (descr ?? "").Trim();
        return d.Length == 0 ? refs
            : refCount == 1 ? refs + " - " + d
            : d + " - " + refs;
    }

    /// <summary>
    /// Writes an optional title line, then for each contact a "RefName: RefValue" line followed by
    /// optional address, phone, mobile and email lines. It returns null when nothing was written.
    /// </summary>
    public static string? Info(string? titolo, IReadOnlyList<PreviewContact> contacts)
    {
        var sb = new System.Text.StringBuilder();
        var t = Trim(titolo);
        if (t.Length > 0) sb.Append($"Titolo: {t}\n");
        foreach (var c in contacts)
        {
            sb.Append($"{Trim(c.RefName)}: {Trim(c.RefValue)}");
            // A contact id was set but no matching contact row was found. Only the reference line
            // is written, and the address and phone lines are skipped for this entry.
            if (c.HasContact && !c.ContactFound)
            {
                sb.Append('\n');
                continue;
            }
            // The contact's name is added only when a contact id was set. Without one, InfoSql
            // takes the address and phones from the customer record instead.
            if (c.HasContact) sb.Append($" (Contatto: {Trim(c.Cognome)} {Trim(c.Nome)})");
            sb.Append('\n');
            var ind = Trim(c.Indirizzo);
            var com = Trim(c.Comune);
            // Both address parts are joined with " - ", a single non-blank part is printed alone,
            // and no line is written when both are blank.
            if (ind.Length == 0)
            {
                if (com.Length > 0) sb.Append($"Indirizzo: {com}\n");
            }
            else
                sb.Append(com.Length > 0 ? $"Indirizzo: {ind} - {com}\n" : "Indirizzo: " + ind + "\n");
            // Each of these lines is omitted when its value is blank after trimming.
            Line(sb, "Telefono: ", c.Telefono);
            Line(sb, "Cellulare: ", c.Cellulare);
            Line(sb, "Email: ", c.Email);
        }
        // Removes the newline left by the last appended line; for example, "Titolo: X\n" becomes
        // "Titolo: X", and an empty builder gives null.
        var s = sb.ToString().TrimEnd('\n');
        return s.Length == 0 ? null : s;
    }

    private static void Line(System.Text.StringBuilder sb, string label, string? value)
    {
        var v = Trim(value);
        if (v.Length > 0) sb.Append(label).Append(v).Append('\n');
    }

    /// <summary>
    /// Maps null to the empty string, so the callers above can test Length directly.
    /// </summary>
    private static string Trim(string? s) => s?.Trim() ?? "";
}
