/*
 * Fixed messages shown when checking out, archiving, cancelling a checkout or deleting a
 * checked-out document fails.
 */
namespace Syrilio.Documenti;

public static class DocMessages
{
    public const string GiaEstrattoDaAltri =
        "Il documento è già estratto in modifica da un altro utente";

    public const string ArchiviaSoloChiHaEstratto =
        "Per archiviare devi aver estratto tu il documento";

    public const string EstrazioneNonAnnullabile = "Non puoi annullare questa estrazione";

    public const string EstrattoNonEliminabile =
        "Il documento è estratto in modifica e non può essere eliminato";
}
