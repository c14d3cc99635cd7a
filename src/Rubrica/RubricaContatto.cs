/*
 * Turns one database row, keyed by column name, into an immutable contact record, reading each
 * column through the Cols helpers and adding a combined display name.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Rubrica
{
    /// <summary>Contatto base di rubrica (anagrafica personale).</summary>
    public sealed record RubricaContatto(
        int IdContatto,
        string Contatto,
        string? Titolo,
        string? Cognome,
        string? Nome,
        string? Ruolo,
        string? Telefono,
        string? Cellulare,
        string? Fax,
        string? TelAbitazione,
        string? EMail,
        string? SkypeId,
        string? Note)
    {
        public static RubricaContatto FromRow(IDictionary<string, object?> r)
        {
            // A null from Cols.Str becomes an empty string, so the joined name has no stray space
            // after Trim: COGNOME "Rossi" with NOME null gives "Rossi", and both null give "".
            var cognome = Cols.Str(r, "COGNOME") ?? "";
            var nome = Cols.Str(r, "NOME") ?? "";
            // Contatto is the only derived field; Cognome and Nome are read again and keep their
            // raw, possibly null values.
            return new RubricaContatto(
                IdContatto: Cols.IntOr(r, "ID_CONTATTO"),
                Contatto: (cognome + " " + nome).Trim(),
                Titolo: Cols.Str(r, "TITOLO"),
                Cognome: Cols.Str(r, "COGNOME"),
                Nome: Cols.Str(r, "NOME"),
                Ruolo: Cols.Str(r, "RUOLO"),
                Telefono: Cols.Str(r, "TELEFONO"),
                Cellulare: Cols.Str(r, "CELLULARE"),
                Fax: Cols.Str(r, "FAX"),
                TelAbitazione: Cols.Str(r, "TEL_ABITAZIONE"),
                EMail: Cols.Str(r, "E_MAIL"),
                SkypeId: Cols.Str(r, "SKYPE_ID"),
                Note: Cols.Str(r, "NOTE"));
        }
    }
}
