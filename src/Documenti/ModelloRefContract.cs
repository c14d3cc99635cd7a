using System.Collections.Generic;
using System.Data;
using Syrilio.Config;

namespace Syrilio.Documenti;

/// <summary>
/// Gate di schema del modello <b>Note</b>: indica, per ciascuna anagrafica collegabile al
/// Documento, se la colonna delle note HTML è presente sulla connessione.
/// </summary>
sealed record ModelloNoteSchema(bool Clifor, bool Personale, bool Articoli, bool Progetti, bool Cespiti, bool Eventi)
{
    /// <summary>
    /// Variante tutta-vera: tutte le colonne presenti.
    /// </summary>
    public static readonly ModelloNoteSchema All = new(true, true, true, true, true, true);

    /// <summary>
    /// Variante tutta-falsa: nessuna colonna presente.
    /// </summary>
    public static readonly ModelloNoteSchema None = new(false, false, false, false, false, false);

    /// <summary>
    /// Rileva sulla connessione la presenza delle colonne di note per ciascuna anagrafica.
    /// </summary>
    public static ModelloNoteSchema Of(IDbConnection conn) => new(
        Clifor:   SchemaColumns.Has(conn, "GCF_ANAGRAFICA",   "NOTE_HTML"),
        Personale: SchemaColumns.Has(conn, "PER_ANAGRAFICA", "NOTE_HTML"),
        Articoli: SchemaColumns.Has(conn, "ART_ANAGRAFICA", "NOTE_HTML"),
        Progetti: SchemaColumns.Has(conn, "PRG_PROGETTI", "NOTE_HTML"),
        Cespiti:  SchemaColumns.Has(conn, "CES_ANAGRAFICA",  "NOTE_HTML"),
        Eventi:   SchemaColumns.Has(conn, "EVA_TESTATA_EVENTO",   "DESCR_EVENTO_HTML")
    );
}

/// <summary>
/// Riferimenti ID-scalari del Documento verso le entità collegate.
/// </summary>
public sealed record ModelloUniqueRef
{
    public int IdConto { get; init; }
    public int IdContatto { get; init; }
    public int IdDipendente { get; init; }
    public int IdCespite { get; init; }
    public int IdArticolo { get; init; }
    public int IdCittadini { get; init; }
    public int IdFunzione { get; init; }
    public int IdProgetto { get; init; }
    public int IdEvento { get; init; }

    /// <summary>Elemento neutrale (nessun riferimento valorizzato).</summary>
    public static ModelloUniqueRef None { get; } = new();

    /// <summary>
    /// Lenti fail-closed di binding: azzera i riferimenti verso entità per le quali
    /// <paramref name="canRead"/> nega la lettura.
    /// </summary>
    public ModelloUniqueRef Readable(Func<int, bool> canRead) => this with
    {
        IdConto = canRead(5) ? IdConto : 0,
        IdContatto = canRead(5) ? IdContatto : 0,
        IdDipendente = canRead(7) ? IdDipendente : 0,
        IdCespite = canRead(22) ? IdCespite : 0,
        IdArticolo = canRead(4) ? IdArticolo : 0,
        IdCittadini = canRead(46) ? IdCittadini : 0,
        IdFunzione = canRead(6) ? IdFunzione : 0,
        IdProgetto = canRead(38) ? IdProgetto : 0,
        IdEvento = canRead(14) ? IdEvento : 0,
    };

    public int IdFor(int kordApp) => kordApp switch
    {
        5 => IdConto,
        7 => IdDipendente,
        22 => IdCespite,
        4 => IdArticolo,
        46 => IdCittadini,
        6 => IdFunzione,
        38 => IdProgetto,
        14 => IdEvento,
        _ => 0,
    };
}

/// <summary>
/// Un candidato related-entità per la scelta del riferimento del Documento.
/// <c>ContattoName</c> è facoltativo.
/// </summary>
public sealed record ModelloRefCandidate(
    int IdRef,
    int KordApp,
    int IdForAll,
    int? IdContatto,
    string RefName,
    string RefValue,
    string? ContattoName = null
);

/// <summary>
/// Choice-group: i <see cref="Options"/> di <see cref="KordApp"/>
/// (candidati <see cref="ModelloRefCandidate"/> del gruppo) con il nome-kordApp decodificato.
/// </summary>
public sealed record ModelloRefChoiceGroup(
    int KordApp,
    string KordName,
    IReadOnlyList<ModelloRefCandidate> Options
);
