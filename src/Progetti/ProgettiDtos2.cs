using Syrilio.Auth;

namespace Syrilio.Progetti;

/// <summary>Input eliminazione (bulk) interfacce requisiti: ids della griglia + versioni.</summary>
public sealed record InterfacceDeleteInput(List<int> Ids, Dictionary<int, string>? Versions = null);

/// <summary>Input duplica fase: `IdFasePadreDest` (opzionale) aggregatore target per la fase clonata.</summary>
public sealed record FaseDuplicaInput(int? IdFasePadreDest);

/// <summary>Input creazione requisito progetto: tipo, descrizione e BeforeId opzionale per la posizione.</summary>
public sealed record ProgettoRequisitoCreateInput(int? IdTipoRequisito, string? DescrRequisito, int? BeforeId);

/// <summary>Input spostamento requisito progetto: Direction indica il verso dello spostamento.</summary>
public sealed record ProgettoRequisitoMoveInput(string Direction);

/// <summary>Fasi batch view: elenco fasi + baseline.</summary>
public sealed record FasiBatchView(List<ProgettoFase> Fasi, string Baseline);
