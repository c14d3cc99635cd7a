namespace Syrilio.Progetti;

/// <summary>
/// Riga minimale del progetto sorgente della duplicazione.
/// </summary>
/// <param name="IdProgetto">Identificativo univoco del progetto sorgente.</param>
/// <param name="IdProgettoPadre">Progetto padre opzionale.</param>
/// <param name="IdTipoProgetto">Tipologia dichiarata del progetto.</param>
/// <param name="IdTipoPriorita">Priorità operativa del progetto.</param>
/// <param name="IdConto">Cliente associato, se presente.</param>
/// <param name="IdArticolo">Articolo principale associato, se presente.</param>
/// <param name="Cod">Codice umano del progetto sorgente.</param>
/// <param name="Descr">Descrizione sintetica del progetto.</param>
/// <param name="IdCartellaDoc">Cartella documentale collegata, se presente.</param>
/// <param name="CartellaEsterna">Percorso o identificativo della cartella esterna.</param>
/// <param name="Note">Note del progetto.</param>
/// <param name="NoteTxt">Versione testuale delle note.</param>
/// <param name="NoteHtml">Versione HTML delle note.</param>
public sealed record DupSourceHeader(
        int IdProgetto,
        int? IdProgettoPadre,
        int? IdTipoProgetto,
        int? IdTipoPriorita,
        int? IdConto,
        int? IdArticolo,
        string? Cod,
        string? Descr,
        int? IdCartellaDoc,
        string? CartellaEsterna,
        string? Note,
        string? NoteTxt,
        string? NoteHtml);
/// <summary>
/// Requisito funzionale minimo del progetto sorgente.
/// </summary>
/// <param name="IdRequisito">Identificativo univoco del requisito sorgente.</param>
/// <param name="IdTipoRequisito">Tipologia requisito, opzionale.</param>
/// <param name="Sequenza">Ordine logico del requisito.</param>
/// <param name="DescrRequisito">Descrizione testuale del requisito.</param>
public sealed record DupSourceRequisito(
        int IdRequisito,
        int? IdTipoRequisito,
        int? Sequenza,
        string? DescrRequisito);
/// <summary>
/// Scheda interfaccia minima del progetto sorgente.
/// </summary>
/// <param name="IdInterf">Identificativo univoco dell'interfaccia sorgente.</param>
/// <param name="IdTipoInterf">Tipologia interfaccia, opzionale.</param>
/// <param name="IdFunzione">Funzione applicativa principale.</param>
/// <param name="IdDipendente">Dipendente di riferimento.</param>
/// <param name="IdConto">Cliente di riferimento, se presente.</param>
/// <param name="IdContatto">Contatto specifico, se presente.</param>
/// <param name="DescrInterf">Descrizione funzionale della scheda interfaccia.</param>
/// <param name="CostoPrevisto">Costo previsto della scheda.</param>
public sealed record DupSourceInterfaccia(
        int IdInterf,
        int? IdTipoInterf,
        int? IdFunzione,
        int? IdDipendente,
        int? IdConto,
        int? IdContatto,
        string? DescrInterf,
        decimal? CostoPrevisto);
