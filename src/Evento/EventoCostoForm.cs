namespace Syrilio.Evento;

/// <summary>Dati del form costo.</summary>
public sealed record EventoCostoForm(
    DateTime? Data, int? IdTipoCosto, int? IdDipendente, int? IdArticolo,
    double Ore, double Prezzo, string CodUm, string Note);
