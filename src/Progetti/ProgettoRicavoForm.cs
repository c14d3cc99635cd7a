namespace Syrilio.Progetti;

/// <summary>Un ricavo del progetto, usato in inserimento e modifica.</summary>
public sealed record ProgettoRicavoForm(
    int? IdTipoRicavo, DateTime? Data, string? DescrRicavo, string? CodUm,
    decimal Qta, decimal Prezzo, int? IdArticolo, int? IdDipendente, int? IdFase);
