namespace Syrilio.Progetti;

/// <summary>
/// Stato di scrittura della testata, risolto in servizio applicativo.
/// </summary>
public sealed record ProgettoTestataStaged(
    int? IdResponsabile, DateTime? DataInizio, DateTime? DataFine);

/// <summary>
/// Riga interfaccia con il nuovo numero sequenziale già assegnato.
/// </summary>
public sealed record StagedInterfacciaRow(int Id, int Nro, ProgettoInterfacciaForm Form);

/// <summary>
/// Rows already carry their new Nro. Deleted is a separate list, so one staged batch can hold both
/// writes and deletions.
/// </summary>
public sealed record ProgettoInterfacceStaged(
    List<StagedInterfacciaRow> Rows, List<int> Deleted);

/// <summary>
/// Riga di collegamento fase↔interfaccia già risolta.
/// </summary>
public sealed record StagedInterfFaseLink(
    int IdFase, int IdInterf, bool IsNew, string? Note);

/// <summary>
/// Insieme delle modifiche preparate per il salvataggio: testata, fasi,
/// interfacce e righe di collegamento fase↔interfaccia.
/// </summary>
public sealed record ProgettoFasiStaged(
    ProgettoTestataStaged? Testata,
    FasiBatchInput Fasi,
    ProgettoInterfacceStaged? Interfacce,
    List<StagedInterfFaseLink>? InterfacceFasi);
