namespace Syrilio.Interventi;

/// <summary>
/// Riga del modello di checklist attaccato ad un intervento.
/// </summary>
public sealed record InterventoChecklistRow(int Id, int NroRiga, string? Riferimenti, string? Descrizione,
    int? ResultTypeId, string? Note, int? CdataFieldId, string? CdataDescrizione, bool Mandatory,
    /// <summary>Token di concorrenza ottimistica (ROWVERSION → base64). Null se la riga non esiste ancora.</summary>
    string? Version = null);
