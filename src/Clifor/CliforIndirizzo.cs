/*
 * Represents one address of a Clifor as an immutable record. FromRow builds it from a database row
 * given as a dictionary keyed by upper-case column names, reading each value through the Cols
 * helpers.
 */
namespace Syrilio.Clifor;

using Syrilio.Common;

/// <summary>
/// Un indirizzo di un Clifor (TAB_CLIFOR_INDIRIZZI).
/// </summary>
public sealed record CliforIndirizzo(
    int IdIndirizzo,
    int? IdTipoIndirizzo,
    string? DescrTipoIndirizzo,
    string? DescrIndirizzo,
    string? RagioneSociale,
    string? Indirizzo,
    string? Cap,
    string? Comune,
    string? CodProvincia,
    string? CodStato,
    string? Telefono,
    string? Fax,
    string? Cellulare,
    string? EMail,
    string? Note,
    string? Version = null)
{
    /// <summary>
    /// The key id goes through IntOr because its property is non-nullable, while the address-type
    /// id uses Integer. EMail is read from column E_MAIL. Version comes from
    /// IndirizziVersions.Token on the whole row, and records built directly default it to null.
    /// </summary>
    public static CliforIndirizzo FromRow(IDictionary<string, object?> r) => new(
        IdIndirizzo:         Cols.IntOr(r, "ID_INDIRIZZO"),
        IdTipoIndirizzo:     Cols.Integer(r, "ID_TIPO_INDIRIZZO"),
        DescrTipoIndirizzo:  Cols.Str(r, "DESCR_TIPO_INDIRIZZO"),
        DescrIndirizzo:      Cols.Str(r, "DESCR_INDIRIZZO"),
        RagioneSociale:      Cols.Str(r, "RAGIONE_SOCIALE"),
        Indirizzo:           Cols.Str(r, "INDIRIZZO"),
        Cap:                 Cols.Str(r, "CAP"),
        Comune:              Cols.Str(r, "COMUNE"),
        CodProvincia:        Cols.Str(r, "COD_PROVINCIA"),
        CodStato:            Cols.Str(r, "COD_STATO"),
        Telefono:            Cols.Str(r, "TELEFONO"),
        Fax:                 Cols.Str(r, "FAX"),
        Cellulare:           Cols.Str(r, "CELLULARE"),
        EMail:               Cols.Str(r, "E_MAIL"),
        Note:                Cols.Str(r, "NOTE"),
        Version:             IndirizziVersions.Token(r));
}
