/*
 * Turns a populated DocTagContext into a flat map from tag alias to text. Every value is first
 * made into a string: null strings become empty, dates use fixed dd/MM/yyyy under the invariant
 * culture, and lists are joined. AddTag then stores that one string under each of its aliases.
 * Verification and approval tags are added only when that data exists, so those keys can be absent
 * rather than empty. All other keys are always present.
 */
using System.Globalization;

namespace Syrilio.Documenti;

/// <summary>
/// Risolve il dizionario finale delle sostituzioni (alias → valore)
/// dal <see cref="DocTagContext"/> già popolato con i dati del documento.
/// </summary>
public static class DocTagResolver
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A null date gives an empty string. Day and month are zero-padded to two digits, and the
    /// slashes stay fixed whatever the current culture is.
    /// </summary>
    private static string Date(DateTime? dt) =>
        dt?.ToString("dd/MM/yyyy", Inv) ?? "";

    private static string S(string? s) => s ?? "";

    /// <summary>
    /// Stores the same value under every alias given. Writing a key that already exists overwrites
    /// its earlier value.
    /// </summary>
    private static void AddTag(string value, string[] tags, ref Dictionary<string, string> _d)
    {
        foreach (var t in tags)
            _d[t] = value;
    }

    public static IReadOnlyDictionary<string, string> Resolve(DocTagContext ctx)
    {
        // Keys compare ordinally, so lookups are case-sensitive: "cod" does not find "COD".
        var d = new Dictionary<string, string>(StringComparer.Ordinal);

        AddTag(S(ctx.CodDocumento),        new[] { "COD",   "COD_DOCUMENTO" },          ref d);
        AddTag(S(ctx.DescrDocumento),      new[] { "DESCR_DOC", "DESCR_DOCUMENTO" },    ref d);
        AddTag(S(ctx.TipoDocumento),       new[] { "TIPO_DOC", "TIPO_DOCUMENTO" },      ref d);
        AddTag(S(ctx.DescrDitta),          new[] { "DESCR_DITTA" },                     ref d);
        AddTag(S(ctx.Note),                new[] { "NOTE" },                            ref d);
        AddTag(S(ctx.DocCollegati),        new[] { "DOC_COLLEGATI" },                   ref d);

        AddTag(ctx.NroRevisione.ToString(Inv), new[] { "REV", "NRO_REVISIONE" },       ref d);
        // REV00 zero-pads to at least two digits: revision 3 gives "03" (REV gives "3"), and
        // revision 123 stays "123".
        AddTag(ctx.NroRevisione.ToString("D2", Inv), new[] { "REV00" },                 ref d);

        AddTag(Date(ctx.DataInserimento),  new[] { "DATA_INS", "DATA_INSERIMENTO" },   ref d);
        AddTag(S(ctx.UtenteInserimento),   new[] { "USER_INS", "UTENTE_INSERIMENTO" },  ref d);
        // The separating space is always kept, so an empty user and a null date give " ".
        AddTag(S(ctx.UtenteInserimento) + " " + Date(ctx.DataInserimento),
               new[] { "INS_COMPL", "INSERIMENTO_COMPLETO" },                             ref d);
        AddTag(Date(ctx.DataUltimaMod),    new[] { "DATA_MODIFICA_ULTIMA_REVISIONE" },   ref d);

        // With no verifications, the DATA_VER, USER_VER and VER_COMPL keys are left out of the map
        // entirely.
        if (ctx.Verifiche.Count > 0)
        {
            // Only the first verification supplies the date. The user tags list every verifier in
            // order, for example "A, B" for two.
            AddTag(Date(ctx.Verifiche[0].Data), new[] { "DATA_VER", "DATA_VERIFICA" },  ref d);
            AddTag(string.Join(", ", ctx.Verifiche.Select(v => S(v.Verificatore))),
                   new[] { "USER_VER", "UTENTE_VERIFICA" },                              ref d);
            AddTag(string.Join(", ", ctx.Verifiche.Select(v => S(v.Verificatore) + " " + Date(v.Data))),
                   new[] { "VER_COMPL", "VERIFICA_COMPLETA" },                           ref d);
        }

        // Approval tags depend only on the date being present; an approver name without a date
        // produces none of them.
        if (ctx.DataApprovazione.HasValue)
        {
            AddTag(Date(ctx.DataApprovazione),         new[] { "DATA_APP", "DATA_APPROVAZIONE" },   ref d);
            AddTag(S(ctx.UtenteApprovatore),           new[] { "USER_APP", "UTENTE_APPROVAZIONE" },  ref d);
            AddTag(S(ctx.UtenteApprovatore) + " " + Date(ctx.DataApprovazione),
                   new[] { "APP_COMPL", "APPROVAZIONE_COMPLETA" },                                             ref d);
        }

        // An empty role list still adds its key, with an empty string as the value.
        AddTag(string.Join(", ", ctx.Ruoli.Modifica),           new[] { "UTENTI_RUOLO_MODIFICA" },    ref d);
        AddTag(string.Join(", ", ctx.Ruoli.Lettura),            new[] { "UTENTI_RUOLO_LETTURA" },     ref d);
        AddTag(string.Join(", ", ctx.Ruoli.Inserimento),        new[] { "UTENTI_RUOLO_INSERIMENTO" }, ref d);
        AddTag(string.Join(", ", ctx.Ruoli.Revisione),          new[] { "UTENTI_RUOLO_REVISIONE" },   ref d);
        AddTag(string.Join(", ", ctx.Ruoli.Verifica),           new[] { "UTENTI_RUOLO_VERIFICA" },    ref d);
        AddTag(string.Join(", ", ctx.Ruoli.Approvazione),       new[] { "UTENTI_RUOLO_APPROVAZIONE" }, ref d);
        AddTag(string.Join(", ", ctx.Ruoli.Distribuzione),      new[] { "UTENTI_RUOLO_DISTRIBUZIONE" }, ref d);
        AddTag(string.Join(", ", ctx.Ruoli.Admin),              new[] { "UTENTI_RUOLO_ADMIN" },        ref d);

        // Writes one line per history entry, in list order, as "3 - date - note". A missing date
        // or note leaves an empty segment, for example "3 -  - ".
        AddTag(string.Join("\n", ctx.StoricoRevisioni.Select(h =>
                   $"{h.NroRevisione.ToString(Inv)} - {Date(h.DataApprovazione)} - {S(h.Note)}")),
               new[] { "NOTE_COMPLETE" },                                                ref d);

        return d;
    }
}
