namespace Syrilio.Progetti;

/// <summary>Dati del blocco «Dati attività».</summary>
public sealed record ProgettoAttivitaForm(
    int? IdTipoAttivita, string? DescrAttivita, DateTime? Data,
    decimal Ore, decimal CostoOrario, int? IdDipendente,
    int? IdFase, double? OraInizio, double? OraFine,
    bool Programmata, bool BloccoOre);
