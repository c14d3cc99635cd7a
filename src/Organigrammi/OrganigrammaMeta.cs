namespace Syrilio.Organigrammi;

/// <summary>
/// Metadati di un organigramma. Memorizza i collegamenti gerarchici (padre e se ha figli).
/// </summary>
/// <param name="IdPadre">Id dell'organigramma padre. Null se è un organigramma radice.</param>
/// <param name="HasChildren">Indica se questo organigramma ha un organigramma figlio.</param>
public sealed record OrganigrammaMeta(int? IdPadre, bool HasChildren);
