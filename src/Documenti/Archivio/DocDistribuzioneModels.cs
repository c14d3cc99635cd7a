namespace Syrilio.Documenti.Archivio;

/// <summary>Dati minimi per distribuire un documento a un dipendente con utenza.</summary>
public sealed record DocDistribuzioneInternoInput(
    int IdDipendente,
    string TipoDistribuzione,
    int NroCopie,
    string? Note
);

/// <summary>Dati minimi per distribuire un documento a un contatto di un conto.</summary>
public sealed record DocDistribuzioneEsternoInput(
    int IdConto,
    int? IdContatto,
    string TipoDistribuzione,
    int NroCopie,
    string? Note
);

/// <summary>Dati di lookup server-side per confermare destinatario ed email di un conto esterno.</summary>
public sealed record DocDistribuzioneEsternoLookup(
    int IdConto,
    string Codice,
    string RagioneSociale,
    string? EmailConto,
    int? IdContatto,
    string? Contatto,
    string? EmailContatto
);

/// <summary>Input completo (multi-destinatario) per creare o sostituire una distribuzione.</summary>
public sealed record DocDistribuzioneCreateInput(
    string? Note,
    List<DocDistribuzioneInternoInput> Interni,
    List<DocDistribuzioneEsternoInput>? Esterni = null
);

/// <summary>Distribuzione già esistente per il contesto, usata per pre-popolare il modal.</summary>
public sealed record DocDistribuzioneSeed(
    string? Note,
    List<DocDistribuzioneInternoInput> Interni,
    List<DocDistribuzioneEsternoInput> Esterni
);

/// <summary>Esito della lettura della distribuzione esistente, con la distribuzione se presente.</summary>
public sealed record DocDistribuzioneSeedResult(
    DocDistribuzioneWriteStatus Status,
    DocDistribuzioneSeed? Seed = null
);
