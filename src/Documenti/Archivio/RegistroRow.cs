namespace Syrilio.Documenti.Archivio;

/// <summary>Singolo file in archivio con metadati e stato di revisione corrente.</summary>
public sealed record RegistroRow(
    string    Percorso,
    string    Codice,
    string    Descrizione,
    int?      NroRevisione,
    DateTime? DataApprovazione,
    string?   NoteRevisione,
    string?   Stato,
    string?   EstensioneFile,
    DateTime? DataVerifica,
    DateTime? DataUltimaMod,
    string?   NoteDocumento,
    string?   Approvatore,
    string?   Verificatore,
    string?   Modificatore,
    string?   TipoDocumento,
    string?   Ubicazione);
