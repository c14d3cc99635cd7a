/*
 * Maps a work order's status code to the message that blocks its deletion. "C" and "T" are
 * blocked; any other code, null included, returns null and lets deletion go ahead.
 */
namespace Syrilio.Interventi;

/// <summary>
/// Divieti di DEL_ONCLICK (VB6 luNottolino_DelIntervento): interventi chiusi o in fase di Tag
/// Application non si cancellano. Su Prenotato il VB6 permette la cancellazione; la riga però è
/// condivisa con la prima attuazione (MAN_TESTATA_ATTUATIVA.ID_TESTATA_OP è la PK della tabella
/// figlia), e quindi anche vecchie attuazioni Chiusa/Annullata verrebbero cancellate in cascata:
/// la cancellazione resta bloccata finché quella cascata non è trattata esplicitamente.
/// </summary>
public static class InterventoDeleteRule
{
    /// <summary>
    /// BlockReason returns one of these two constants, so callers can compare its result with them
    /// directly.
    /// </summary>
    public const string Chiuso = "Non è possibile eliminare un intervento chiuso.";
    public const string TagApplication = "Non è possibile eliminare un intervento Tag Application.";

    /// <summary>Motivo di blocco per lo stato dell'intervento, null se la cancellazione è ammessa.</summary>
    public static string? BlockReason(string? stato) => stato switch
    {
        "C" => Chiuso,
        "T" => TagApplication,
        _ => null,
    };
}
