/*
 * Decides whether a registry entry may change type, using only three counts. The change takes two
 * passes. Precheck answers step 1 with a hard block, or with a confirmation question when
 * programmes exist. Blocco then judges step 2 with the operator's answer and returns the first
 * message that applies.
 */
namespace Syrilio.AltreAnagrafiche;

/// <summary>Stato di blocco di un cambio tipo, riassunto in tre conteggi: ciò che basta
/// a <see cref="CambioTipoRules"/> per decidere senza toccare il database.</summary>
public sealed record CambioTipoStato(int Interventi, int Programmi, int FigliAltrove)
{
}

public static class CambioTipoRules
{
    public const string InterventiPresenti =
        "Non è possibile cambiare il tipo in quanto esistono degli interventi: eliminare gli interventi prima di cambiare il tipo.";

    public const string ProgrammiConFigli =
        "Non è possibile cambiare il tipo: un programma intervento di questa anagrafica ha generato programmi in altre anagrafiche.";

    public const string ConfermaEliminaProgrammi =
        "Cambiando il tipo di anagrafica vengono eliminati i programmi intervento, desideri continuare?";

    public const string ProgrammiNonConfermati =
        "Cambiando il tipo di anagrafica vengono eliminati i programmi intervento: scegliere di nuovo il tipo per confermarlo.";

    /// <summary>Motivo bloccante, o <see langword="null"/> se il cambio si può fare:
    /// <paramref name="eliminaProgrammi"/> è la scelta dell'operatore al passo 2.</summary>
    public static string? Blocco(CambioTipoStato stato, bool eliminaProgrammi)
    {
        // The order of checks decides which message wins: with Interventi 2 and FigliAltrove 1 the
        // result is InterventiPresenti.
        if (stato.Interventi > 0) return InterventiPresenti;
        if (stato.FigliAltrove > 0) return ProgrammiConFigli;
        // Programmes block only without consent: Programmi 3 gives ProgrammiNonConfermati when
        // eliminaProgrammi is false and null when it is true.
        if (stato.Programmi > 0 && !eliminaProgrammi) return ProgrammiNonConfermati;
        return null;
    }

    /// <summary>Le due domande del passo 1: si pongono
    /// senza aver ancora chiesto all'operatore quale tipo è.</summary>
    public static CambioTipoDomande Precheck(CambioTipoStato stato)
    {
        // Passing true skips the consent rule, so step 1 stops only on the two hard blocks and
        // asks about programmes through Conferma.
        var blocco = Blocco(stato, eliminaProgrammi: true);
        return blocco is not null
            ? new CambioTipoDomande(Blocco: blocco, Conferma: null)
            : new CambioTipoDomande(
                Blocco: null,
                Conferma: stato.Programmi > 0 ? ConfermaEliminaProgrammi : null);
    }
}

/// <summary>Esito del passo 1: il blocco ferma il cambio, la
/// conferma fa chiedere all'operatore la scelta di nuovo.</summary>
public sealed record CambioTipoDomande(string? Blocco, string? Conferma)
{
}
