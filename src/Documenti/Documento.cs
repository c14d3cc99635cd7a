using Syrilio.Common;

namespace Syrilio.Documenti;

/// <summary>
/// Vista serializzata di una riga di <c>ALTRI_FILE</c>: id, ext, descrizione,
/// gruppo, modificatoDa, modificatoIl, checkedOut, checkedOutByMe,
/// checkedOutBy + campi aggiuntivi per la UI.
/// </summary>
public sealed record Documento(
    int Id,
    string? Ext,                 // senza il punto iniziale: "docx"
    string? Descrizione,
    string? Gruppo,
    string? ModificatoDa,
    string? ModificatoIl,        // DATA_ULTIMA_MOD, ISO 8601 per il frontend
    bool CheckedOut,
    bool CheckedOutByMe,
    string? CheckedOutBy)
{
    // Campi extra per la UI
    public string? DataCreazione { get; init; }
    public string? InseritoDa { get; init; }
    public string? ComputerName { get; init; }   // COMPUTER_NAME
    public string? DataEstrazione { get; init; } // DATA_ESTRAZIONE, ISO 8601 per il frontend
    public int? FileSize { get; init; }          // FILE_SIZE, byte
    public bool CheckedOutOnlyOffice { get; init; } // estratto da questo utente via OnlyOffice
    public bool CanModify { get; init; }           // sessione creatore o amministratore

    public static Documento FromRow(IDictionary<string, object?> r, int currentUserId, bool canManageAny = true)
    {
        // Null means not checked out, and this single value drives CheckedOut, CheckedOutByMe and
        // CheckedOutOnlyOffice.
        var estrattoDa = Cols.Integer(r, "ID_UTENTE_ESTR");
        // A missing creator becomes 0 before the management check.
        var idCreatore = Cols.IntOr(r, "ID_CREATORE", 0);
        // Ext drops every leading dot, so ".docx" and "docx" rows both show "docx".
        return new Documento(
            Id: Cols.IntOr(r, "ID_FILE", 0),
            Ext: Cols.Str(r, "ESTENSIONE_FILE")?.TrimStart('.'),
            Descrizione: Cols.Str(r, "DESCRIZIONE"),
            Gruppo: Cols.Str(r, "RAGGRUPPA"),
            ModificatoDa: Cols.Str(r, "MODIFICATO_DA"),
            ModificatoIl: IsoDateTime.FromDbValue(r.TryGetValue("DATA_ULTIMA_MOD", out var dlm) ? dlm : null),
            CheckedOut: estrattoDa is not null,
            CheckedOutByMe: estrattoDa is not null && estrattoDa == currentUserId,
            CheckedOutBy: Cols.Str(r, "ESTRATTO_DA"))
        {
            // A missing column gives null to the date conversion instead of throwing.
            DataCreazione = IsoDateTime.FromDbValue(r.TryGetValue("DATA_CREAZIONE", out var dc) ? dc : null),
            InseritoDa = Cols.Str(r, "INSERITO_DA"),
            ComputerName = Cols.Str(r, "COMPUTER_NAME"),
            DataEstrazione = IsoDateTime.FromDbValue(r.TryGetValue("DATA_ESTRAZIONE", out var de) ? de : null),
            FileSize = Cols.Integer(r, "FILE_SIZE"),
            CheckedOutOnlyOffice = estrattoDa is not null
                && estrattoDa == currentUserId
                && AltriFileCheckout.IsOnlyOffice(Cols.Str(r, "COMPUTER_NAME")),
            CanModify = DocRules.CanManageRow(idCreatore, currentUserId, canManageAny)
        };
    }
}

/// <summary>Contenuto grezzo di un documento: bytes + estensione + descrizione.</summary>
public sealed record DocBlob(byte[] Bytes, string? Ext, string? Descrizione);
