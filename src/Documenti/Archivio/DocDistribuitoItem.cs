namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Riga del report "Documenti distribuiti".
/// </summary>
public sealed record DocDistribuitoItem(
    /// <summary>ID del documento.</summary>
    int IdDocumento,
    /// <summary>Percorso logico.</summary>
    string? Percorso,
    string? Codice,
    string? Descrizione,
    string? TipoDocumento,
    string? Stato,
    int? NroRevisione,
    DateTime? DataApprovazione,
    DateTime? DataValidita,
    /// <summary>Nome del destinatario.</summary>
    string? Dipendente,
    string? Reparto,
    /// <summary>Ambiti del destinatario.</summary>
    string? AmbitiDipendente,
    string? ClienteFornitore,
    DateTime? DataUltimoAccesso,
    DateTime? DataPrimoAccesso,
    DateTime? DataDistribuzione,
    string? Distributore,
    string? AmbitiDistribuitoDa,
    int? NroCopie,
    string? Note,
    string? TipoDistribuzione,
    /// <summary>Il destinatario è ancora attivo.</summary>
    bool DestinatarioAttivo);
