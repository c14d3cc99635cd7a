namespace Syrilio.Organigrammi;

/// <summary>
/// Metadati di un punto nell'organigramma. Memorizza i collegamenti gerarchici (nodo padre e se ha nodi figli).
/// </summary>
/// <param name="IdOrganigramma">Id dell'organigramma di cui il nodo fa parte.</param>
/// <param name="IdPadre">Id del nodo padre in cui è inserito. Null se è un nodo radice.</param>
/// <param name="HasChildren">Indica se questo nodo ha un nodo figlio.</param>
public sealed record NodoMeta(int IdOrganigramma, int? IdPadre, bool HasChildren);
