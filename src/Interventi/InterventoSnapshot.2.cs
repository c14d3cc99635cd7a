namespace Syrilio.Interventi;

/// <summary>
/// The catalog of columns a client snapshot is taken from and optimistically checked against.
/// </summary>
public static class InterventoSnapshot {
    /// <summary>
    /// Order and names feed both the client snapshot and LockedSelectSql; adding a column here adds
    /// it to the locked read too.
    /// </summary>
    public static readonly string[] Columns = ["ID_TIPO_OPERAZIONE", "DATA", "DATA_PREVISTA",
        "DATA_FINE_PREVISTA", "DATA_INIZIO_EFFETTIVO", "DATA_EXEC", "ID_RESPONSABILE", "ID_UTENTE_RESPONSABILE",
        "ID_CONTO_FORNITORE", "ID_DIP_RICHIEDENTE", "ID_TIPO_ATTUAZIONE", "DESCR_TITOLO_OPERAZIONE",
        "DESCR_OPERAZIONE", "DESCR_OPERAZIONE_TXT", "DESCR_OPERAZIONE_HTML", "COSTO_FISSO",
        "ORE_LAVORO_PREVISTE", "ORE_LAVORO_EFFETTIVE", "ORA_INIZIO", "ORA_FINE", "STATO"];

    /// <summary>The same columns, taken WITH (UPDLOCK, HOLDLOCK): the row stays locked for the rest of the
    /// transaction, so a concurrent writer cannot interleave. Built on the one catalog above.</summary>
    public static readonly string LockedSelectSql =
        "SELECT " + string.Join(",", Columns) +
        " FROM MAN_TESTATA_OPERAZIONI WITH (UPDLOCK, HOLDLOCK) WHERE ID_TESTATA_OP=@id AND ID_CESPITE=@CespiteId";
}
