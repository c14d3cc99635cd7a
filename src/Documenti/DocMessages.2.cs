/*
 * Holds fixed Italian texts about documents extracted for editing, as constants callers can
 * reference directly.
 */
#nullable enable

namespace Syrilio.Documenti;

/// <summary>
/// Messaggi tecnici del dominio documento.
/// </summary>
public static class DocMessages
{
    /// <summary>
    /// Being const, each string is copied into referencing assemblies at compile time, so changing
    /// one needs those callers rebuilt.
    /// </summary>
    public const string GiaEstrattoDaAltri = "Il documento è già estratto in modifica da un altro utente";
    public const string ArchiviaSoloChiHaEstratto = "Per archiviare devi aver estratto tu il documento";
    public const string EstrazioneNonAnnullabile = "Non puoi annullare questa estrazione";
    public const string EstrattoNonEliminabile = "Il documento è estratto in modifica e non può essere eliminato";
}
