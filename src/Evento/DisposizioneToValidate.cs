namespace Syrilio.Evento;

/// <summary>
/// Snapshot minimale dei campi della disposizione su cui il motore di validazione lavora.
/// </summary>
public sealed record DisposizioneToValidate(
    int Numero,
    int IdTipoAttivita,
    bool HasDescr,
    DateTime? DataPrevista,
    int IdRespAttivita,
    double Ore,
    double? OraPrevista = null,
    double? OrarioFine = null,
    bool AnyRecipient = false,
    bool AnyType = false,
    bool IsOpen = true,
    bool HasEsito = false,
    bool IsNormal = false,
    bool IsFunction = false,
    bool NotifyExecutor = false,
    bool NotifyPerReference = false,
    bool NotifyCliforReference = false);
