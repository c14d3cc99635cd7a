/*
 * Builds an address-book address record from one row, given as a dictionary keyed by upper-case
 * column names; each property is filled by a helper call on that same row.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Rubrica;

/// <summary>Indirizzo rubrica (ID_INDIRIZZO).</summary>
public sealed record RubricaIndirizzo(
    int IdIndirizzo,
    string DescrTipoIndirizzo,
    string RagioneSociale,
    string Indirizzo,
    string Cap,
    string Comune,
    string CodProvincia,
    string CodStato,
    string Telefono,
    string Fax,
    string Cellulare,
    string EMail,
    string Note)
{
    /// <summary>
    /// Each property is read from its own column. The identifier goes through Cols.IntOr with 0 as
    /// the last argument, while every text field goes through Cols.Str.
    /// </summary>
    public static RubricaIndirizzo FromRow(IDictionary<string, object?> r) => new(
        IdIndirizzo: Cols.IntOr(r, "ID_INDIRIZZO", 0),
        DescrTipoIndirizzo: Cols.Str(r, "DESCR_TIPO_INDIRIZZO"),
        RagioneSociale: Cols.Str(r, "RAGIONE_SOCIALE"),
        Indirizzo: Cols.Str(r, "INDIRIZZO"),
        Cap: Cols.Str(r, "CAP"),
        Comune: Cols.Str(r, "COMUNE"),
        CodProvincia: Cols.Str(r, "COD_PROVINCIA"),
        CodStato: Cols.Str(r, "COD_STATO"),
        Telefono: Cols.Str(r, "TELEFONO"),
        Fax: Cols.Str(r, "FAX"),
        Cellulare: Cols.Str(r, "CELLULARE"),
        EMail: Cols.Str(r, "E_MAIL"),
        Note: Cols.Str(r, "NOTE"));
}
