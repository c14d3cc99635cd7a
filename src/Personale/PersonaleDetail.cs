/*
 * Turns one database row, held as a dictionary keyed by column name, into an immutable detail
 * record for one staff entry. Most columns are read through the Cols helpers. Date columns go
 * through IsoDateTime.FromDbValue and are stored as strings. Notes HTML is passed through
 * NoteHtml.UnwrapBody. The same row also yields a snapshot hash and three fields derived from the
 * single STATO column.
 */
using System.Collections.Generic;
using Syrilio.Common;
namespace Syrilio.Personale;
/// <summary>
/// Positional record, so two instances are equal when every field matches. All date fields are
/// strings, not DateTime values. The Show* flags and HasCollegamenti are read from columns with
/// Cols.IsY.
/// </summary>
public sealed record PersonaleDetail(
    int Id,
    int? IdTipo,
    string? Tipo,
    string? Matricola,
    string? Cognome,
    string? Nome,
    string? CodiceFiscale,
    string? Sesso,
    string? StatoCivile,
    string? DataNascita,
    string? LuogoNascita,
    string? CodProvinciaNascita,
    string? CodStatoNascita,
    string? Indirizzo,
    string? Cap,
    string? Comune,
    string? CodProvincia,
    string? CodStato,
    string? Nazione,
    string? Telefono,
    string? Cellulare,
    string? Email,
    string? EmailSecondaria,
    string? TelefonoAz,
    string? CellulareAz,
    int? IdUtente,
    int? IdTipoRapporto,
    string? TipoRapporto,
    bool PartTime,
    string? DataAssunzione,
    string? DataScadenzaProva,
    string? DataCessazione,
    double? CostoOrario,
    double? AddebitoOrario,
    int? IdTitoloDiStudio,
    string? TitoloDiStudio,
    string? ExtCode,
    string? Reparto,
    string? NoteBodyHtml,
    string? SnapshotHash,
    string? StatoCode,
    string? Stato,
    bool Attivo,
    bool ShowCustomData,
    bool ShowReferences,
    bool ShowCareer,
    bool ShowPromemoria,
    bool ShowDocuments,
    bool ShowScope,
    bool HasCollegamenti)
{
    /// <summary>
    /// Only Id is read with IntOr; the other integer columns use Integer and stay nullable. For
    /// dates, TryGetValue turns a missing key into null, so a missing date column is handled the
    /// same way as a null value. SnapshotHash is computed from the whole row through
    /// PersonaleWriteRepository.EditableSnapshotOf, so it depends only on the columns that method
    /// picks.
    /// </summary>
    public static PersonaleDetail FromRow(IDictionary<string, object?> r)
    {
        // STATO is read once and used three times: raw as StatoCode, described by
        // Personale.StatoDescr, and as Attivo. Attivo uses an ordinal comparison, so "1" gives
        // true while " 1", "01" or null give false.
        var statoRaw = Cols.Str(r, "STATO");
        // Named arguments bind each value to its parameter by name, so reordering these lines does
        // not change which field receives which column.
        return new PersonaleDetail(
            Id: Cols.IntOr(r, "ID_DIPENDENTE"),
            IdTipo: Cols.Integer(r, "ID_TIPO_ANAGR"),
            Tipo: Cols.Str(r, "DESCR_TIPO_ANAGR"),
            Matricola: Cols.Str(r, "NRO_MATRICOLA"),
            Cognome: Cols.Str(r, "COGNOME"),
            Nome: Cols.Str(r, "NOME"),
            CodiceFiscale: Cols.Str(r, "CODICE_FISCALE"),
            Sesso: Cols.Str(r, "SESSO"),
            StatoCivile: Cols.Str(r, "STATO_CIVILE"),
            DataNascita: IsoDateTime.FromDbValue(r.TryGetValue("DATA_NASCITA", out var dn) ? dn : null),
            LuogoNascita: Cols.Str(r, "LUOGO_NASCITA"),
            CodProvinciaNascita: Cols.Str(r, "COD_PROVINCIA_NASCITA"),
            CodStatoNascita: Cols.Str(r, "COD_STATO_NASCITA"),
            Indirizzo: Cols.Str(r, "INDIRIZZO"),
            Cap: Cols.Str(r, "CAP"),
            Comune: Cols.Str(r, "COMUNE"),
            CodProvincia: Cols.Str(r, "COD_PROVINCIA"),
            CodStato: Cols.Str(r, "COD_STATO"),
            Nazione: Cols.Str(r, "DESCR_NAZIONE"),
            Telefono: Cols.Str(r, "TELEFONO"),
            Cellulare: Cols.Str(r, "CELLULARE"),
            EmailSecondaria: Cols.Str(r, "E_MAIL"),
            Email: Cols.Str(r, "EMAIL_SECONDARIA"),
            TelefonoAz: Cols.Str(r, "TELEFONO_AZ"),
            CellulareAz: Cols.Str(r, "CELLULARE_AZ"),
            IdUtente: Cols.Integer(r, "ID_UTENTE"),
            IdTipoRapporto: Cols.Integer(r, "ID_TIPO_RAPPORTO"),
            TipoRapporto: Cols.Str(r, "DESCR_TIPO_RAPPORTO"),
            PartTime: Cols.IsY(r, "PART_TIME"),
            DataAssunzione: IsoDateTime.FromDbValue(r.TryGetValue("DATA_ASSUNZIONE", out var da) ? da : null),
            DataScadenzaProva: IsoDateTime.FromDbValue(
                r.TryGetValue("DATA_SCADENZA_PROVA", out var dsp) ? dsp : null),
            DataCessazione: IsoDateTime.FromDbValue(r.TryGetValue("DATA_CESSAZIONE", out var dc) ? dc : null),
            CostoOrario: Cols.Dbl(r, "COSTO_ORARIO"),
            AddebitoOrario: Cols.Dbl(r, "ADDEBITO_ORARIO"),
            IdTitoloDiStudio: Cols.Integer(r, "ID_TITOLO_DI_STUDIO"),
            TitoloDiStudio: Cols.Str(r, "DESCR_TITOLO_DI_STUDIO"),
            ExtCode: Cols.Str(r, "EXT_CODE"),
            Reparto: Cols.Str(r, "DESCR_REPARTO"),
            NoteBodyHtml: NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML")),
            SnapshotHash: PersonaleSnapshot.Hash(PersonaleWriteRepository.EditableSnapshotOf(r)),
            StatoCode: statoRaw,
            Stato: Personale.StatoDescr(statoRaw),
            Attivo: string.Equals(statoRaw, "1", StringComparison.Ordinal),
            ShowCustomData: Cols.IsY(r, "SHOW_CUSTOMDATA"),
            ShowReferences: Cols.IsY(r, "SHOW_REFERENCES"),
            ShowCareer: Cols.IsY(r, "SHOW_CAREER"),
            ShowPromemoria: Cols.IsY(r, "SHOW_PROMEMORIA"),
            ShowDocuments: Cols.IsY(r, "SHOW_DOCUMENTS"),
            ShowScope: Cols.IsY(r, "SHOW_SCOPE"),
            HasCollegamenti: Cols.IsY(r, "HAS_COLLEGAMENTI")
        );
    }
}
