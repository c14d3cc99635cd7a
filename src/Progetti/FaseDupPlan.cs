/*
 * Immutable records carry phase-duplication data: a source review row, plus the new phase,
 * phase-interface and review rows to create.
 */
namespace Syrilio.Progetti;

public sealed record FaseDupSourceRiesame(int IdRigaRiesame, int IdFase, int? NroRiga, string? Riferimenti, string? DescrDomanda);

/// <summary>
/// Each new phase keeps the source phase record it copies.
/// </summary>
public sealed record FaseDupNewFase(int IdFase, int? IdFasePadre, int Sequenza, string Riesame, FaseDupSourceFase Source);
public sealed record FaseDupNewInterfFase(int IdFase, int IdInterf, int? Sequenza, string? Note, decimal? OrePreviste);
public sealed record FaseDupNewRiesame(int IdRigaRiesame, int IdFase, int? NroRiga, string? Riferimenti, string? DescrDomanda);
