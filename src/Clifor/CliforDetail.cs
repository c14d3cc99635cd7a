using Syrilio.Common;

namespace Syrilio.Clifor;

/// <summary>
/// Dettaglio completo di un'anagrafica clifor per IdConto.
/// </summary>
public sealed record CliforDetail(
    // ===== Identificazione =====
    int Id,
    string Codice,                // COD_CONTO (alternate key ReadOnly)
    string RagioneSociale,        // RAGIONE_SOCIALE

    // ===== Tipologia =====
    int? IdTipo,                  // ID_TIPO_CONTO
    string? Tipo,                 // ConTipi.DESCR_TIPO_CONTO denormalizzato

    // ===== Codici fiscali =====
    string? CodiceFiscale,        // CODICE_FISCALE
    string? PartitaIva,           // PARTITA_IVA

    // ===== Contatto (denormalizzato da ConCont principale) =====
    string? Contatto,             // CONTATTO_PRINCIPALE

    // ===== Indirizzo principale (denormalizzato da ConSest principale) =====
    string? Indirizzo,            // INDIRIZZO
    string? Cap,                  // CAP
    string? Comune,               // COMUNE
    string? Provincia,            // COD_PROVINCIA

    // ===== Recapiti diretti sulla riga ConAnag =====
    string? Telefono,             // TELEFONO
    string? Cellulare,            // CELLULARE
    string? Fax,                  // FAX
    string? Email,                // E_MAIL  (default email del conto)
    string? Internet,             // INTERNET (URL sito web)

    string TipoPersona,           // 'G'iuridica | 'F'isica

    // ===== Stato =====
    string? CodStato,             // COD_STATO  (es. 'IT')

    // ===== Note =====
    string? NoteBodyHtml,         // NOTE_HTML con tag <body> spogliati

    string SnapshotHash,          // hash dei campi modificabili del conto

    string? StatoCode,            // STATO_CONTO
    string? Stato,                // descrizione di STATO_CONTO

    bool Attivo,                  // derivato da STATO_CONTO = 'A'

    // ===== Flag di visibilita Profilo 360 =====
    bool ShowCustomData,          // SHOW_CUSTOMDATA
    bool ShowReferences,          // SHOW_REFERENCES
    bool ShowContatti,            // SHOW_CONTATTI
    bool ShowIndirizzi,           // SHOW_INDIRIZZI
    bool ShowPromemoria,          // SHOW_PROMEMORIA
    bool ShowDocuments,           // SHOW_DOCUMENTS

    // ===== Flag Cobra-native =====
    bool IsMainCompany,           // solo info: la ditta corrente e' questa
    bool IsProfCompany,           // la ditta corrente e' un profilo-ditta

    // ===== Aggregati derivati =====
    bool HasCollegamenti,         // HAS_COLLEGAMENTI
    bool HasProgetti              // HAS_PROGETTI
)
{
    public static CliforDetail FromRow(IDictionary<string, object?> r)
    {
        // Read once and reused for StatoCode, Stato and Attivo, so all three come from the same
        // value. Attivo is true only for "A" in any letter case; a null or any other code gives
        // false.
        var statoRaw = Cols.Str(r, "STATO_CONTO");
        // Only IsMainCompany and IsProfCompany are taken from this guard, and it reads the same
        // row as the rest of the record.
        var rename = CliforRenameGuard.FromRow(r);
        // Id falls back to 0 when ID_CONTO yields no integer. Codice, RagioneSociale and
        // TipoPersona use the null-forgiving operator, so a null column is not rejected here.
        // SnapshotHash is computed from the editable fields of this same row, so it matches the
        // values the record was built from.
        return new CliforDetail(
            Id: Cols.IntOr(r, "ID_CONTO", 0),
            Codice: Cols.Str(r, "COD_CONTO")!,
            RagioneSociale: Cols.Str(r, "RAGIONE_SOCIALE")!,

            IdTipo: Cols.Integer(r, "ID_TIPO_CONTO"),
            Tipo: Cols.Str(r, "DESCR_TIPO_CONTO"),

            CodiceFiscale: Cols.Str(r, "CODICE_FISCALE"),
            PartitaIva: Cols.Str(r, "PARTITA_IVA"),

            Contatto: Cols.Str(r, "CONTATTO_PRINCIPALE"),

            Indirizzo: Cols.Str(r, "INDIRIZZO"),
            Cap: Cols.Str(r, "CAP"),
            Comune: Cols.Str(r, "COMUNE"),
            Provincia: Cols.Str(r, "COD_PROVINCIA"),

            Telefono: Cols.Str(r, "TELEFONO"),
            Cellulare: Cols.Str(r, "CELLULARE"),
            Fax: Cols.Str(r, "FAX"),
            Email: Cols.Str(r, "E_MAIL"),
            Internet: Cols.Str(r, "INTERNET"),

            TipoPersona: Cols.Str(r, "TIPO_PERSONA")!,

            CodStato: Cols.Str(r, "COD_STATO"),

            NoteBodyHtml: NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML")),

            SnapshotHash: CliforSnapshot.Hash(CliforWriteRepository.EditableSnapshotOf(r)),

            StatoCode: statoRaw,
            Stato: Clifor.StatoDescr(statoRaw),
            Attivo: string.Equals(statoRaw, "A", StringComparison.OrdinalIgnoreCase),

            ShowCustomData: Cols.IsY(r, "SHOW_CUSTOMDATA"),
            ShowReferences: Cols.IsY(r, "SHOW_REFERENCES"),
            ShowContatti: Cols.IsY(r, "SHOW_CONTATTI"),
            ShowIndirizzi: Cols.IsY(r, "SHOW_INDIRIZZI"),
            ShowPromemoria: Cols.IsY(r, "SHOW_PROMEMORIA"),
            ShowDocuments: Cols.IsY(r, "SHOW_DOCUMENTS"),

            IsMainCompany: rename.IsMainCompany,
            IsProfCompany: rename.IsProfCompany,

            HasCollegamenti: Cols.IsY(r, "HAS_COLLEGAMENTI"),
            HasProgetti: Cols.IsY(r, "HAS_PROGETTI")
        );
    }
}
