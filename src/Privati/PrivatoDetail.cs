/*
 * Turns a database row, keyed by column name, into an immutable detail record. Each column is
 * mapped through the Cols helpers, the birth date is converted with IsoDateTime, and the note HTML
 * is unwrapped. The status description and active flag are both derived from STATO, and the row's
 * editable snapshot is hashed.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Privati;

/// <summary>Detail record built from a database row.</summary>
public sealed record PrivatoDetail(
    int Id,
    int? IdTipo, string? Tipo,
    string? Codice, string? Cognome, string? Nome,
    string? Indirizzo, string? Cap, string? Comune, string? CodProvincia,
    string? Telefono, string? Cellulare, string? Email,
    string? DataNascita, string? LuogoNascita,
    string? NoteBodyHtml, string? StatoCode, string? Stato, bool Attivo,
    string? Sesso, string? StatoCivile, string? CodiceFiscale,
    string? CodStato, string? Nazione,
    int? IdTitoloDiStudio, string? TitoloDiStudio,
    string SnapshotHash,
    bool ShowCustomData, bool ShowPromemoria, bool ShowDocuments,
    bool HasCollegamenti)
{
    /// <summary>
    /// A missing ID_CITTADINI gives an Id of 0, and a missing DATA_NASCITA passes null to the date
    /// conversion.
    /// </summary>
    public static PrivatoDetail FromRow(IDictionary<string, object?> r)
    {
        // STATO is read once so the status code, its description and Attivo agree. Attivo is true
        // only when the trimmed code is "1": " 1 " gives true, null gives false.
        var statoCode = Cols.Str(r, "STATO");
        // The three Show flags are always true. HasCollegamenti comes from Cols.IsY on the
        // HAS_COLLEGAMENTI column.
        return new(
            Cols.IntOr(r, "ID_CITTADINI", 0),
            Cols.Integer(r, "ID_TIPO_ANAGR"), Cols.Str(r, "DESCR_TIPO_ANAGR"),
            Cols.Str(r, "CODICE"), Cols.Str(r, "COGNOME"), Cols.Str(r, "NOME"),
            Cols.Str(r, "INDIRIZZO"), Cols.Str(r, "CAP"), Cols.Str(r, "COMUNE"),
            Cols.Str(r, "COD_PROVINCIA"),
            Cols.Str(r, "TELEFONO"), Cols.Str(r, "CELLULARE"), Cols.Str(r, "E_MAIL"),
            IsoDateTime.FromDbValue(r.TryGetValue("DATA_NASCITA", out var dn) ? dn : null),
            Cols.Str(r, "LUOGO_NASCITA"),
            NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML")),
            statoCode, Privato.StatoDescr(statoCode), statoCode?.Trim() == "1",
            Cols.Str(r, "SESSO"), Cols.Str(r, "STATO_CIVILE"), Cols.Str(r, "CODICE_FISCALE"),
            Cols.Str(r, "COD_STATO"), Cols.Str(r, "DESCR_STATO"),
            Cols.Integer(r, "ID_TITOLO_DI_STUDIO"), Cols.Str(r, "DESCR_TITOLO_DI_STUDIO"),
            PrivatoSnapshot.Hash(PrivatoWriteRepository.EditableSnapshotOf(r)),
            ShowCustomData: true, ShowPromemoria: true, ShowDocuments: true,
            HasCollegamenti: Cols.IsY(r, "HAS_COLLEGAMENTI"));
    }
}
