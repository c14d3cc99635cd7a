using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Rubrica;

/// <summary>
/// Rappresenta la riga di RUBRICA_CLIFOR: contatti anagrafici.
/// </summary>
public sealed record RubricaClifor(
    int      IdConto,
    string   CodConto,
    int?     IdTipoConto,
    string  DescrTipoConto,
    string  DescrStatoConto,
    string  StatoCode,
    string  RagioneSociale,
    string  Indirizzo,
    string  Cap,
    string  Comune,
    string  ComuneCompleto,
    string  Telefono,
    string  Fax,
    string  Telex,
    string  Cellulare,
    string  EMail,
    string  Internet,
    string  CodProvincia,
    string  DescrProvincia,
    string  CodStato,
    string  DescrStato,
    string  ContattoPrincipale)
{
    /// <summary>
    /// Restituisce RubricaClifor dal row.
    /// </summary>
    /// <param name="r">Riga letta dal database.</param>
    public static RubricaClifor FromRow(IDictionary<string, object> r) => new(
        Cols.IntOr(r,"ID_CONTO", 0), Cols.Str(r,"COD_CONTO"),
        Cols.Integer(r,"ID_TIPO_CONTO"), Cols.Str(r,"DESCR_TIPO_CONTO"),
        Cols.Str(r,"DESCR_STATO_CONTO"), Cols.Str(r,"STATO_CONTO"),
        Cols.Str(r,"RAGIONE_SOCIALE"), Cols.Str(r,"INDIRIZZO"),
        Cols.Str(r,"CAP"), Cols.Str(r,"COMUNE"),
        Cols.Str(r,"COMUNE_COMPLETO"), Cols.Str(r,"TELEFONO"),
        Cols.Str(r,"FAX"), Cols.Str(r,"TELEX"),
        Cols.Str(r,"CELLULARE"), Cols.Str(r,"E_MAIL"),
        Cols.Str(r,"INTERNET"), Cols.Str(r,"COD_PROVINCIA"),
        Cols.Str(r,"DESCR_PROVINCIA"), Cols.Str(r,"COD_STATO"),
        Cols.Str(r,"DESCR_STATO"), Cols.Str(r,"CONTATTO_PRINCIPALE"));
}
