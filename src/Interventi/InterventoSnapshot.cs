namespace Syrilio.Interventi;

/// <summary>
/// Snapshot transazionale dell'intervento programmato sorgente (query dedicata al posto del record
/// set diretto VB6). Lock UPDLOCK,HOLDLOCK in lettura e scrittura: l'esecuzione esclusiva dalla
/// sorgente (DELETE) e un salvataggio concorrente condividono così la stessa riga.
/// </summary>
public static class InterventoSnapshot
{
    /// <summary>Colonne del SELECT, nell'ordine del binder (DataRow.Some sull'alias = nomi reali).</summary>
    public static readonly string[] Columns =
    {
        "ID_TIPO_OPERAZIONE", "DATA", "DATA_PREVISTA", "DATA_FINE_PREVISTA", "DATA_INIZIO_EFFETTIVO",
        "DATA_EXEC", "ID_RESPONSABILE", "ID_UTENTE_RESPONSABILE", "ID_CONTO_FORNITORE",
        "ID_DIP_RICHIEDENTE", "ID_TIPO_ATTUAZIONE", "DESCR_TITOLO_OPERAZIONE", "DESCR_OPERAZIONE",
        "DESCR_OPERAZIONE_TXT", "DESCR_OPERAZIONE_HTML", "COSTO_FISSO", "ORE_LAVORO_PREVISTE",
        "ORE_LAVORO_EFFETTIVE", "ORA_INIZIO", "ORA_FINE", "STATO",
    };

    /// <summary>Select con i lock del programmato, valido solo per il suo id e cespite.</summary>
    public static readonly string LockedSelectSql =
        "SELECT " + string.Join(",", Columns) +
        " FROM MAN_TESTATA_OPERAZIONI WITH (UPDLOCK, HOLDLOCK) WHERE ID_TESTATA_OP=@id AND ID_CESPITE=@CespiteId";
}
