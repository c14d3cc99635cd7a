namespace Syrilio.Evento.Duplica;

/// <summary>
/// Preview di una dispensa (attività) che verrà duplicata.
/// </summary>
public sealed record DuplicaDispPreview(
    int      IdAttivita,
    int      NroRiga,
    string?  Descr,
    string?  TipoDescr,
    DateTime DataPrevista,
    decimal  Ore);

/// <summary>
/// Preview di un costo di una dispensa.
/// </summary>
public sealed record DuplicaCostoPreview(
    int?    IdTipoCosto,
    string? TipoDescr,
    decimal Ore,
    decimal Prezzo,
    string? Note);
