namespace Syrilio.Progetti
{
    /// <summary>
    /// Modifica massiva di più attività con un template comune.
    /// </summary>
    public sealed record RegAttivitaMassModify(int[] IdAttivita, AttivitaMassTemplate Template);

    /// <summary>
    /// Duplicazione massiva di attività su un intervallo di date,
    /// con esclusione facoltativa di sabati e domeniche.
    /// </summary>
    public sealed record RegAttivitaMassDuplicate(int[] IdAttivita, string DaData, string AData, bool EscludiSab, bool EscludiDom);

    /// <summary>
    /// Creazione di un costo sul progetto indicato.
    /// </summary>
    public sealed record RegCostoCreate(int IdProgetto, ProgettoCostoForm Form);

    /// <summary>
    /// Aggiornamento di un costo; <c>OriginalIdProgetto</c> indica il progetto
    /// di provenienza quando il costo viene spostato.
    /// </summary>
    public sealed record RegCostoUpdate(int IdProgetto, ProgettoCostoForm Form, int? OriginalIdProgetto = null);

    /// <summary>
    /// Creazione di un promemoria sul progetto indicato.
    /// </summary>
    public sealed record RegPromemoriaCreate(int IdProgetto, Syrilio.Promemoria.PromemoriaForm Form);

    /// <summary>
    /// Aggiornamento di un promemoria; <c>OriginalIdProgetto</c> indica il progetto
    /// di provenienza quando il promemoria viene spostato.
    /// </summary>
    public sealed record RegPromemoriaUpdate(int IdProgetto, Syrilio.Promemoria.PromemoriaForm Form, int? OriginalIdProgetto = null);

    /// <summary>
    /// Chiusura di un promemoria del progetto indicato.
    /// </summary>
    public sealed record RegPromemoriaClose(int IdProgetto, Syrilio.Promemoria.PromemoriaCloseForm Form);
}
