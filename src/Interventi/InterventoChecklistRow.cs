namespace Syrilio.Interventi;

/// <summary>
/// Riga del modello di checklist attaccato ad un intervento.
/// </summary>
public sealed record InterventoChecklistRow(int Id, int NroRiga, string? Riferimenti, string? Descrizione,
    int? ResultTypeId, string? Note, int? CdataFieldId, string? CdataDescrizione, bool Mandatory,
    /// <summary>Token di concorrenza ottimistica (ROWVERSION → base64). Null se la riga non esiste ancora.</summary>
    string? Version = null,
    /// <summary>Valore del campo personalizzato della riga.</summary>
    string? CdataValore = null,
    /// <summary>Il client ha modificato il valore del campo personalizzato.</summary>
    bool CdataValoreChanged = false,
    /// <summary>Valore letto dal client all'apertura, per la verifica di lost-update.</summary>
    string? CdataValorePrior = null,
    /// <summary>Tipo del campo personalizzato (CDATA_TYPE) della riga, null se la riga non ne ha.</summary>
    int? CdataTipo = null);
