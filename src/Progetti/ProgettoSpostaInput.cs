namespace Syrilio.Progetti;

// POST .../progetti/{id}/sposta body: the wizard's move step. Null = move to the root.
public sealed record ProgettoSpostaInput(int? IdProgettoPadre);
