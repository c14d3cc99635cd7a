using Syrilio.Evento.Domain;

namespace Syrilio.Preferiti;

/// <summary>
/// Regole pure del modulo Preferiti — senza DB e senza rete, così testabili:
/// costanti (numeri di Kord, sequenze DUAL).
/// </summary>
public static class PreferitiRules
{
    /// <summary>
    /// Documents are the one Kord handled apart: GroupWhere splits the chart into documents versus
    /// every other Kord, and SameRecord widens a document favourite to every revision of its
    /// series.
    /// </summary>
    public const int KordDocumenti = 12;

    /// <summary>
    /// Events are the only Kord whose description gets a hidden-class filter (DescFor passes alias
    /// "E"). NotHiddenEvento checks only rows with this APPID.
    /// </summary>
    public const int KordEventi = 14;    // eventi/agende
    public const int KordAltreAnagrafiche = 22;

    public const int MaxRecenti = 10;
    /// <summary>
    /// Default limit for Cut, so DefaultName trims a 260-character caption plus description to its
    /// first 250 characters.
    /// </summary>
    public const int MaxDesc = 250;       // lunghezza massima del titolo

    // le sequenze DUAL
    public const string SeqRecent = "NGTN_ID_RECENT_ACTIVITY";
    public const string SeqFavourite = "NGTN_ID_FAVOURITE_ACTIVITY";

    /// <summary>Il titolo del preferito: le parti non vuote, separate da uno spazio.</summary>
    public static string PrepareFavItem(params string[] parts)
        => string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>cuttodb: i primi N caratteri.</summary>
    public static string Cut(string? s, int max = MaxDesc)
    {
        // Null and empty both give an empty string, never null.
        if (string.IsNullOrEmpty(s)) return "";
        // Counted in UTF-16 code units: with max 250, a 300-unit string keeps units 0 to 249.
        if (s.Length > max) return s.Substring(0, max);
        return s;
    }

    /// <summary>Il where del grafico per gruppo: solo i Kord del gruppo, fra i seguiti.</summary>
    public static string GroupWhere(int kordApp) => kordApp == KordDocumenti
        ? $"APPID = {KordDocumenti}"
        : $"APPID <> {KordDocumenti}";

    /// <summary>
    /// La descrizione d'un soggetto nel linguaggio del Kord: il from, l'id, e i
    /// pezzi della prima riga — il primo è la Desc1. Null = non so richiamarlo (un
    /// Kord nuovo finché non si aggiunge qui): il preferito resta con il titolo com'è.
    /// </summary>
    public static DescSpec? DescFor(int kordApp) => kordApp switch
    {
        4 => new DescSpec("ART_ANAGRAFICA A", "A.ID_ARTICOLO", ["A.COD_ARTICOLO", "A.DESCR_ARTICOLO"]),
        5 => new DescSpec("GCF_ANAGRAFICA G", "G.ID_CONTO", ["G.COD_CONTO", "G.RAGIONE_SOCIALE"]),
        6 => new DescSpec("MSQ_FUNZIONI F", "F.ID_FUNZIONE", ["F.COD_FUNZIONE", "F.DESCR_FUNZIONE"]),
        7 => new DescSpec("PER_ANAGRAFICA P", "P.ID_DIPENDENTE", ["P.COGNOME", "P.NOME"]),
        8 => new DescSpec("MSQ_ORGANIGRAMMI O", "O.ID_ORGANIGRAMMA", ["O.DESCR_ORGANIGRAMMA"]),
        KordEventi => new DescSpec("EVA_TESTATA_EVENTO E" +
            " LEFT JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = E.ID_CLASSE" +
            " LEFT JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = E.ID_AMBITO",
            "E.ID_EVENTO", ["E.NRO_EVENTO", "CONCAT(EC.DESCR_CLASSE, ' ', EC.DESCR_AMBITO, ' ', EAE.DESCR_AMBITO)"], "E"),
        KordAltreAnagrafiche => new DescSpec("CES_ANAGRAFICA C", "C.ID_CESPITE", ["C.COD_CESPITE", "C.DESCR_CESPITE"]),
        23 => new DescSpec("MAN_TESTATA_OPERAZIONI M LEFT JOIN CES_ANAGRAFICA C ON C.ID_CESPITE = M.ID_CESPITE",
            "M.ID_TESTATA_OP", ["M.DESCR_TITOLO_OPERAZIONE", "C.COD_CESPITE"]),
        38 => new DescSpec("PRG_PROGETTI P", "P.ID_PROGETTO", ["P.COD_PROGETTO", "P.DESCR_PROGETTO"]),
        46 => new DescSpec("CIT_ANAGRAFICA P", "P.ID_CITTADINI", ["P.COGNOME", "P.NOME"]),
        // i documenti guardano la revisione: D.COD_DOCUMENTO / D.DESCR_DOCUMENTO
        KordDocumenti => new DescSpec("DOC_REVISIONI R JOIN DOC_DOCUMENTI D ON D.ID_DOCUMENTO = R.ID_DOCUMENTO",
            "R.ID_REVISIONE", ["D.COD_DOCUMENTO", "D.DESCR_DOCUMENTO"]),
        _ => null,
    };

    /// <summary>Il preferito batte nel proprio record o in uno qualunque della stessa
    /// serie — per i documenti: ogni revisione della serie.</summary>
    public static string SameRecord(int kordApp) => kordApp == KordDocumenti
        ? "OBJID IN (SELECT SR.ID_REVISIONE FROM DOC_REVISIONI SR"
          + " WHERE SR.ID_DOCUMENTO = (SELECT TOP (1) OR1.ID_DOCUMENTO"
          + " FROM DOC_REVISIONI OR1 WHERE OR1.ID_REVISIONE = @objId))"
        : "OBJID = @objId";

    /// <summary>La SELECT che descrive un soggetto: da `DescFor` — le parti nvarchar
    /// in P0..Pn (le colonne possono essere NULL o MAX, e Dapper così le prende col
    /// loro indice).</summary>
    public static string DescSql(DescSpec spec)
    {
        // Parts are named by position, so ["A.COD_ARTICOLO", "A.DESCR_ARTICOLO"] becomes P0 and
        // P1, and P0 is the visible description. The cast also cuts longer text to 400 characters.
        string parts = string.Join(", ", spec.Parts.Select((p, i) => $"CAST({p} AS nvarchar(400)) AS P{i}"));
        // Only specs with a HiddenClassAlias get the hidden-class condition. For all others
        // nothing is appended.
        var hidden = spec.HiddenClassAlias is string h ? $" AND {HiddenClass.RowVisible(h)}" : "";
        // At most one row. @id is the only parameter the caller has to bind.
        return $"SELECT TOP (1) {parts} FROM {spec.From} WHERE {spec.Id} = @id{hidden}";
    }

    /// <summary>Per Kord 14 (eventi): l'evento non deve avere classe nascosta.</summary>
    public static string NotHiddenEvento(string alias) =>
        $"({alias}.APPID <> {KordEventi} OR NOT EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO HE" +
        $" WHERE HE.ID_EVENTO = {alias}.OBJID AND NOT ({HiddenClass.RowVisible("HE")})))";

    /// <summary>"modNome & " " & desc1" cuttato a 250: il title del preferito.</summary>
    public static string DefaultName(string moduleCaption, string desc1) => Cut(PrepareFavItem(moduleCaption, desc1));

    /// <summary>I Kord del grafico.</summary>
    public static readonly IReadOnlyList<int> Kords = [4, 5, 6, 7, 8, KordEventi, KordAltreAnagrafiche, 23, 38, 46, KordDocumenti];

    /// <summary>Il nome del modulo per Kord. Il catch-all "Modulo N" per gli altri.</summary>
    public static string ModuleCaption(int kordApp) => kordApp switch
    {
        4 => "Articoli",
        5 => "Clienti e Fornitori",
        6 => "Funzioni",
        7 => "Personale",
        8 => "Organigrammi",
        KordDocumenti => "Documenti",
        KordEventi => "Eventi",
        15 => "Modelli evento",
        KordAltreAnagrafiche => "Altre anagrafiche",
        23 => "Interventi",
        25 => "Valutazioni",
        38 => "Progetti",
        46 => "Privati",
        _ => $"Modulo {kordApp}",
    };
}

/// <summary>Da Kord a soggetto: da che tabella leggerlo, il suo id, e i pezzi
/// della prima riga — il primo, la descrizione visibile</summary>
public sealed record DescSpec(string From, string Id, IReadOnlyList<string> Parts, string? HiddenClassAlias = null);
