/*
 * Turns a database row into an article record, adding a readable status label and an active flag
 * taken from the status code.
 */
using Syrilio.Common;
using System.Collections.Generic;

namespace Syrilio.Articoli
{
    /// Anagrafica articolo.
    public sealed record Articolo(int Id, string Cod, string Descr, string? StatoCode, string? Stato,
                                  int? IdTipo, string? Tipo, int? IdCategoria, string? Categoria,
                                  string? Marca, string? UmGestione, double? PrezzoVendita, bool Attivo)
    {
        /// <summary>
        /// Missing ID_ARTICOLO falls back to 0. Attivo is true only when the trimmed STATO is
        /// exactly "A" (ordinal, so case-sensitive).
        /// </summary>
        public static Articolo FromRow(IDictionary<string, object?> r)
        {
            var st = Cols.Str(r, "STATO");
            return new Articolo(Cols.IntOr(r, "ID_ARTICOLO", 0),
                Cols.Str(r, "COD_ARTICOLO")!, Cols.Str(r, "DESCR_ARTICOLO")!,
                st, StatoDescr(st),
                Cols.Integer(r, "ID_TIPO_ARTICOLO"), Cols.Str(r, "DESCR_TIPO_ARTICOLO"),
                Cols.Integer(r, "ID_CATEGORIA_MERCE"), Cols.Str(r, "DESCR_CATEGORIA_MERCE"),
                Cols.Str(r, "DESCR_MARCHE"), Cols.Str(r, "COD_UM_GESTIONE"),
                Cols.Dbl(r, "PZZO_VENDITA"), "A".Equals(st?.Trim(), System.StringComparison.Ordinal));
        }

        /// <summary>
        /// Known codes are matched after trimming; e.g. " O " gives "Obsoleto". Unknown codes come
        /// back trimmed ("X" gives "X"), and null stays null.
        /// </summary>
        public static string? StatoDescr(string? code) => code?.Trim() switch
        {
            "A" => "Attivo", "O" => "Obsoleto", "N" => "Non disponibile", "P" => "Potenziale",
            _ => code?.Trim()
        };
    }
}
