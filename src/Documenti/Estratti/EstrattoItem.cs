namespace Syrilio.Documenti.Estratti;

/// <summary>Una riga della lista "I miei estratti".</summary>
public sealed record EstrattoItem(
    string Kind,            // KindArchivio | KindAllegato
    int Id,
    string Descrizione,
    string? Estensione,
    DateTime? DataEstrazione,
    bool OnlyOffice,
    bool CanAct, // utente con privilegio Update (in scrittura) sulla categoria
    int? IdDocumento = null,       // solo archivio (anteprima / apri documento)
    int? IdCartella = null,        // solo archivio
    string? Codice = null,         // solo archivio
    string? Cartella = null,       // solo archivio
    string? NroRevisione = null,   // solo archivio
    int? KordApp = null,           // solo allegati
    string? ModuleKey = null,      // solo allegati
    int? RecordId = null,
    string? RecordLabel = null,
    int FileId = 0,         // chiave del lease di editing OnlyOffice
    bool EditorOpen = false // OnlyOffice: l'utente ha la propria edit-session
                            // aperta — calcolato da Mine()
);
