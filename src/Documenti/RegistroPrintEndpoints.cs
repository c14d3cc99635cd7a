using Syrilio.Documenti.Archivio;

namespace Syrilio.Documenti;

/// <summary>Opzioni di stampa del Registro documenti.</summary>
public sealed record DocumentiRegistroPrintOptions(
    bool Landscape = false,
    bool PageBreakPerFolder = true,
    bool IncludeLogo = true,
    bool IncludeCompany = true,
    bool IncludeDateTime = true,
    bool IncludePageNumbers = true,
    string? Style = "executive");

/// <summary>Un gruppo di stampa: il percorso e le righe che vi appartengono.</summary>
public sealed record DocumentiRegistroGroup(string Percorso, IReadOnlyList<RegistroRow> Rows);
