/*
 * Maps one record, given as a dictionary keyed by column name, into an immutable contact row:
 * FromRow reads each named column through the Cols helpers and takes the row's version token from
 * ContattiVersions.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Contatti;

/// <summary>
/// Riga contatto di un cliente/fornitore letta dalle colonne del record;
/// Version e' il token di versione della riga.
/// </summary>
public sealed record CliforContatto(
    int Id,
    int? IdPadre,
    string Nome,
    string Cognome,
    string Titolo,
    string Ruolo,
    string Telefono,
    string Cellulare,
    string Fax,
    string Email,
    string Note,
    bool Attivo,
    bool Assistente,
    int? IdIndirizzo,
    int? Seq,
    string TelAbitazione = null,
    string Version = null)
{
    /// <summary>
    /// Assistente is derived rather than read: it is true only when ID_ICO equals 1000, and a null
    /// ID_ICO becomes 0 through GetValueOrDefault, so it gives false. IntOr is given 0 for
    /// ID_CONTATTO, while IdPadre, IdIndirizzo and Seq stay nullable.
    /// </summary>
    public static CliforContatto FromRow(IDictionary<string, object> r) => new(
        Cols.IntOr(r, "ID_CONTATTO", 0),
        Cols.Integer(r, "ID_PADRE"),
        Cols.Str(r, "NOME"),
        Cols.Str(r, "COGNOME"),
        Cols.Str(r, "TITOLO"),
        Cols.Str(r, "RUOLO"),
        Cols.Str(r, "TELEFONO"),
        Cols.Str(r, "CELLULARE"),
        Cols.Str(r, "FAX"),
        Cols.Str(r, "E_MAIL"),
        Cols.Str(r, "NOTE"),
        Cols.IsY(r, "ATTIVO"),
        Cols.Integer(r, "ID_ICO").GetValueOrDefault() == 1000,
        Cols.Integer(r, "ID_INDIRIZZO"),
        Cols.Integer(r, "SEQ"),
        Cols.Str(r, "TEL_ABITAZIONE"),
        ContattiVersions.Token(r));
}
