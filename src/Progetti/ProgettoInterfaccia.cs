/*
 * Builds a project participant from a row dictionary. The optional ids stay nullable through
 * Cols.Integer, while IdInterf goes through Cols.IntOr. The displayed label and the inactive flag
 * are each derived from several columns. ComposeInterfaccia hands the label to
 * ProgettoInterfacceRules.ComposeDescr, so code outside FromRow can build the same text.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Partecipante di un progetto (S_INTERFACCE_PROGETTO). <c>Interfaccia</c> composta da funzione,
/// dipendente, contatto e ragione sociale. <c>Version</c>: <c>rowversion_text</c>.
/// </summary>
public sealed record ProgettoInterfaccia(
    int IdInterf, int? IdTipoInterf, int? IdFunzione, int? IdDipendente, int? IdConto, int? IdContatto,
    string DescrTipoInterf, string Interfaccia, string DescrInterf, string RagioneSociale,
    string Contatto, string Funzione, string Dipendente,
    decimal CostoPrevisto, bool NotificheDocumenti, bool Admin, bool Inactive)
{
    /// <summary>
    /// FromRow leaves Version unset, so callers must supply it with an initializer.
    /// </summary>
    public string? Version { get; init; }

    public static ProgettoInterfaccia FromRow(IDictionary<string, object?> r) => new(
        IdInterf: Cols.IntOr(r, "ID_INTERF"),
        IdTipoInterf: Cols.Integer(r, "ID_TIPO_INTERF"),
        IdFunzione: Cols.Integer(r, "ID_FUNZIONE"),
        IdDipendente: Cols.Integer(r, "ID_DIPENDENTE"),
        IdConto: Cols.Integer(r, "ID_CONTO"),
        IdContatto: Cols.Integer(r, "ID_CONTATTO"),
        DescrTipoInterf: Cols.Str(r, "DESCR_TIPO_INTERF"),
        Interfaccia: ComposeInterfaccia(Cols.Str(r, "DESCR_FUNZIONE"), Cols.Str(r, "DESCR_DIPENDENTE"),
            Cols.Str(r, "CONTATTO"), Cols.Str(r, "RAGIONE_SOCIALE")),
        DescrInterf: Cols.Str(r, "DESCR_INTERF"),
        RagioneSociale: Cols.Str(r, "RAGIONE_SOCIALE"),
        Contatto: Cols.Str(r, "CONTATTO"),
        Funzione: Cols.Str(r, "DESCR_FUNZIONE"),
        Dipendente: Cols.Str(r, "DESCR_DIPENDENTE"),
        CostoPrevisto: ProgettiCols.Dec(r, "COSTO_PREVISTO"),
        NotificheDocumenti: Cols.IsY(r, "RECEIVE_DOC_NOTIFICATION"),
        Admin: Cols.IsY(r, "INTERFACE_ADMIN"),
        Inactive: Cols.Str(r, "ATTIVO") == "N" || Cols.Str(r, "STATO") == "2");

    /// <summary>
    /// La "Interfaccia" mostrata in elenco, composta da funzione, dipendente, contatto e ragione sociale.
    /// </summary>
    public static string ComposeInterfaccia(string funzione, string dipendente, string contatto, string ragioneSociale)
        => ProgettoInterfacceRules.ComposeDescr(funzione, dipendente, contatto, ragioneSociale);
}
