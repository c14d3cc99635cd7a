/*
 * Declares the records that carry project-registration lookup data: three flags, the user's own
 * employee read from a column-keyed row, and a combined result bundling activity types, employees,
 * reminder lists, that employee and the flags.
 */
#nullable disable
using System.Collections.Generic;
using Syrilio.Common;
namespace Syrilio.Progetti
{
    public sealed record RegPersFlags(bool Pers1, bool Pers2, bool Pers3);
    public sealed record RegMioDipendente(int Id, string Descr, decimal CostoOrario)
    {
        /// <summary>
        /// Maps ID_DIPENDENTE, DESCR_DIPENDENTE and COSTO_ORARIO from a row keyed by column name
        /// into Id, Descr and CostoOrario, in that order.
        /// </summary>
        public static RegMioDipendente FromRow(System.Collections.Generic.IDictionary<string, object> r) =>
            new(Cols.IntOr(r, "ID_DIPENDENTE"), Cols.Str(r, "DESCR_DIPENDENTE"), ProgettiCols.Dec(r, "COSTO_ORARIO"));
    }

    /// <summary>
    /// Risultato completo dei lookup per la registrazione progetti: elenchi e flag.
    /// </summary>
    public sealed record RegProgettiLookups(
        List<TipoAttivitaLookup> TipiAttivita,
        List<DipendenteInterfLookup> Dipendenti,
        List<Syrilio.Promemoria.PromemoriaLookup> TipiPromemoria,
        List<Syrilio.Promemoria.PromemoriaLookup> StatiPromemoria,
        List<Syrilio.Promemoria.PromemoriaLookup> EsecutoriPromemoria,
        RegMioDipendente MioDipendente,
        RegPersFlags Pers);
}
