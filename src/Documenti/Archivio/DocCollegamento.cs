namespace Syrilio.Documenti.Archivio;

/// <summary>Collegamento di un documento a un modulo esterno.</summary>
public sealed record DocCollegamento(
    string TipoCollegamento,
    string Moduli,
    string Tipo,
    int    IdModule,
    int    IdKord,
    string Descrizione,
    int?   NroRevisione);
