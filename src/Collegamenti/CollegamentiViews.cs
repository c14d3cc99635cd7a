namespace Syrilio.Collegamenti;

/// <summary>Risultato della lettura collegamenti, raggruppato per tipo.</summary>
public sealed record CollegamentiView(IReadOnlyList<CollegamentiGruppo> Gruppi);

/// <summary>
/// One group per linked record type; Columns gives the display order and Rows carry values keyed by
/// column Field.
/// </summary>
public sealed record CollegamentiGruppo(
    int TypeId, int OwnerKord, string ModuleName, string RefTypeName,
    IReadOnlyList<CollegamentoColumn> Columns,
    IReadOnlyList<CollegamentoRow> Rows);

/// <summary>Colonna da mostrare.</summary>
public sealed record CollegamentoColumn(string Field, string Caption, string DataType, bool Custom);

/// <summary>
/// Values is keyed by CollegamentoColumn.Field; a null value is an allowed cell value. Color is the
/// row colour as hex, null for none.
/// </summary>
public sealed record CollegamentoRow(int RefId, int OwnerId, IReadOnlyDictionary<string, object?> Values, string? Color = null);
