using System;

namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Informazioni sulla verifica di un documento.
/// </summary>
public sealed record DocVerifica(
    int? IdVerifica,
    string? Verificatore,
    DateTime? DataVerifica,
    string? Note,
    int? IdUtenteAtteso,
    string? VerificatoreAtteso
);

/// <summary>
/// Informazione sul verificatore "atteso" di un documento.
/// </summary>
public sealed record DocVerificatoreAtteso(int IdUtente, string Verificatore, bool Corrente);

/// <summary>
/// Proprietà di un documento (codice, descrizione, stato, tipo, ubicazione, obsolescenza).
/// </summary>
public sealed record DocProprieta(
    string? Codice,
    string? Descrizione,
    string? ContenutoSintetico,
    string? NoteRevisione,
    string? TipoDocumento,
    string? Ubicazione,
    bool Modello,
    string? Stato,
    string? InseritoDa,
    DateTime? DataInserimento,
    string? ObsoletoDa,
    DateTime? DataObsoleto,
    int? IdUtenteObs,
    int? IdTipoDocumento
);

/// <summary>
/// Input per l'aggiornamento delle proprietà di un documento (Modifica).
/// </summary>
public sealed record DocProprietaUpdateInput(
    string Codice,
    string Descrizione,
    string? Note,
    bool Modello,
    string Stato,
    int? IdTipoDocumento,
    DateTime? DataObsoleto = null,
    int? IdUtenteObs = null
)
{
    /// <summary>Valori correnti per i campi non modificabili dall'utente.</summary>
    public DocProprietaUpdateInput? Loaded { get; init; }
}
