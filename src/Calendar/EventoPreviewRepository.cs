/*
 * Loads calendar preview data for a batch of events with three parameterised queries that share
 * one distinct id array. The queries return event header fields, a comma-joined list of reference
 * descriptions with its count, and the customer or contact details behind each customer reference.
 * Each result is keyed by event id in memory, and For then joins the three per id, so every
 * requested id gets an entry even when a query returned nothing for it. For uses the connection it
 * is given and neither creates nor disposes it.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using static Syrilio.Evento.Domain.HiddenClass;

namespace Syrilio.Calendar;

/// <summary>
/// One customer reference of an event as InfoSql returns it. HasContact means the reference carries
/// a non-zero contact id, and ContactFound means that contact row exists; the address and phone
/// fields already hold the values SQL picked from the contact or the account.
/// </summary>
public sealed record PreviewContact(string RefName, string RefValue, string Cognome, string Nome,
    bool HasContact, bool ContactFound, string Indirizzo, string Comune, string Telefono, string Cellulare, string Email);

public class EventoPreviewRepository {
    /// <summary>
    /// SQL expression that turns a reference into readable text, choosing the source table by the
    /// reference type's KORD_APP code and using ER.ID_FOR_ALL as the key; a code not listed yields
    /// NULL. ISNULL stops one missing part from blanking a composed pair, so an article with code
    /// 'A1' and no description gives 'A1 '. Code 14 builds its text through MaskedEventoLabel.
    /// </summary>
    internal static readonly string RefValueCase = $"""
                                                         CASE ERT.KORD_APP
                                                           WHEN 5  THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO = ER.ID_FOR_ALL)
                                                           WHEN 7  THEN (SELECT ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'') FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_FOR_ALL)
                                                           WHEN 22 THEN (SELECT ISNULL(COD_CESPITE,'') + ' ' + ISNULL(DESCR_CESPITE,'') FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_FOR_ALL)
                                                           WHEN 4  THEN (SELECT ISNULL(COD_ARTICOLO,'') + ' ' + ISNULL(DESCR_ARTICOLO,'') FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_FOR_ALL)
                                                           WHEN 46 THEN (SELECT ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'') FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_FOR_ALL)
                                                           WHEN 6  THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_FOR_ALL)
                                                           WHEN 38 THEN (SELECT ISNULL(COD_PROGETTO,'') + ' - ' + ISNULL(DESCR_PROGETTO,'') FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_FOR_ALL)
                                                           WHEN 14 THEN (SELECT {MaskedEventoLabel("EVA_TESTATA_EVENTO", "CONVERT(VARCHAR(10), ID_EVENTO) + ' - ' + ISNULL(NRO_EVENTO,'') + ' - ' + ISNULL(DESCR_TITOLO,'')")}
                                                                        FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_FOR_ALL)
                                                         END
                                                     """;

    /// <summary>
    /// Gives, for each event, the reference descriptions to show, limited to module 14 types where
    /// both the event and the template's link to that type are flagged for calendar preview.
    /// DISTINCT drops a repeated description within one event, so CNT counts distinct texts. FOR
    /// XML PATH with TYPE and value() joins the texts without XML escaping, and STUFF cuts the
    /// leading comma: ',Rossi,Bianchi' becomes 'Rossi,Bianchi' with CNT 2. GROUP BY yields one row
    /// per event, which the ToDictionary in For relies on.
    /// </summary>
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

    /// <summary>
    /// Returns one row per customer reference (KORD_APP 5), checked against the event's preview
    /// flag but not the template's. When a contact is found, address and town come from the
    /// contact's own account, and the contact's own phone, mobile or non-empty email take
    /// precedence over that account's. Otherwise the referenced account supplies every field. Each
    /// semicolon in the email gets a following space. The ORDER BY puts each event's contacts in
    /// reference type order.
    /// </summary>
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
    /// Header fields, with no preview flag filter. The LEFT JOIN keeps events that have no class,
    /// which then get a null DESCR_CLASSE.
    /// </summary>
    private const string TestataSql = """
                                          SELECT ETE.ID_EVENTO, ETE.DESCR_TITOLO, ETE.NRO_EVENTO, ECE.DESCR_CLASSE
                                          FROM EVA_TESTATA_EVENTO ETE
                                          LEFT OUTER JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE
                                          WHERE ETE.ID_EVENTO IN @ids
                                      """;

    public virtual IReadOnlyDictionary<int, EventoPreview> For(IDbConnection conn,
        IReadOnlyCollection<int> eventIds) {
        // An empty request returns an empty dictionary without touching the database.
        if (eventIds.Count == 0) return new Dictionary<int, EventoPreview>();
        // Duplicates are removed so that the final ToDictionary, keyed by id, cannot hit a
        // duplicate key.
        var ids = eventIds.Distinct().ToArray();
        var testate = conn.Query(TestataSql, new { ids })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .ToDictionary(r => Cols.IntOr(r, "ID_EVENTO"),
                r => (Title: Cols.Str(r, "DESCR_TITOLO"), Nro: Cols.Str(r, "NRO_EVENTO"),
                    Classe: Cols.Str(r, "DESCR_CLASSE")));
        var refs = conn.Query(RefsSql, new { ids })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .ToDictionary(r => Cols.IntOr(r, "ID_EVENTO"),
                r => (Refs: Cols.Str(r, "REFS"), Count: Cols.IntOr(r, "CNT")));
        // GroupBy keeps rows in source order, so the ORDER BY in InfoSql decides the order of each
        // event's contact list.
        var contacts = conn.Query(InfoSql, new { ids })
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .GroupBy(r => Cols.IntOr(r, "ID_EVENTO"))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<PreviewContact>)g
                .Select(r => new PreviewContact(Cols.Str(r, "REF_NAME"), Cols.Str(r, "REF_VALUE"),
                    Cols.Str(r, "COGNOME"), Cols.Str(r, "NOME"),
                    Cols.IntOr(r, "HAS_CONTACT") == 1, Cols.IntOr(r, "CONTACT_FOUND") == 1,
                    Cols.Str(r, "INDIRIZZO"), Cols.Str(r, "COMUNE"), Cols.Str(r, "TELEFONO"),
                    Cols.Str(r, "CELLULARE"), Cols.Str(r, "E_MAIL"))).ToList());
        return ids.ToDictionary(id => id, id => {
            // An id missing from the header query gets the default tuple, whose strings are null;
            // the title then stays null and NullIfBlank maps the others to null.
            var t = testate.GetValueOrDefault(id);
            // An event with no visible references gets a null list and a count of 0, and an event
            // without customer references gets an empty contact list.
            return new EventoPreview(t.Title, refs.TryGetValue(id, out var rs) ? rs.Refs : null,
                refs.TryGetValue(id, out var rc) ? rc.Count : 0, contacts.GetValueOrDefault(id) ?? [],
                NullIfBlank(t.Nro), NullIfBlank(t.Classe));
        });
    }

    /// <summary>
    /// Null or whitespace-only text becomes null; anything else is trimmed, so ' 12 ' becomes '12'.
    /// </summary>
    private static string? NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
