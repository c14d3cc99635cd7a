/*
 * Input records for dashboard writes: shared editable fields, chart diagram and permission forms,
 * plus create and duplicate inputs pairing those fields with optional integer arrays.
 */
namespace Syrilio.Cruscotti;

/// <summary>Campi modificabili del cruscotto (condivisi create/update/compose).</summary>
public sealed record CruscottoWriteForm(
    string Titolo, string? Descr, string? Gruppo, int Tipo,
    bool IsCompDashboard, bool Hidden,
    int? IdQappCommand, string? CodiceQuery,
    string? SnapshotHash)
{
    /// <summary>
    /// Optional nested form of the same shape, settable only at initialization.
    /// </summary>
    public CruscottoWriteForm? Loaded { get; init; }
}

public sealed record CruscottoChartDiagramForm(string? Diagram, string? Expected = null);
public sealed record CruscottoCreateInput(CruscottoWriteForm Form, int[]? Permessi);
public sealed record CruscottoDuplicaInput(CruscottoWriteForm Form, int[]? Permessi);
public sealed record CruscottoPermessiForm(int[]? UserIds);
