using System.Collections.Generic;

namespace Syrilio.Interventi;

/// <summary>
/// Titolo effettivo dell'intervento programmato, usato dal SELECT diretto "Nuovo" e da "Duplica"
/// (VB6 STC_Open_Pri): EXEC ha LockType = MAN_Op_Execute — con permessi di sola lettura apre
/// comunque, e il titolo in sola lettura non si sovrascrive — e la chiusura elimina la sorgente,
/// per cui il titolo della sorgente si mescola solo col SELECT da calendario (sola lettura).
/// </summary>
public static class InterventoDraftRules
{
    /// <summary>Titolo iniziale della bozza programmata, null per la bozza libera.</summary>
    public static string? InitialTitle(bool programmed, string? configuredTitle) =>
        programmed ? configuredTitle : null;

    /// <summary>Titolo effettivo di un programmato: quello della sorgente se presente, altrimenti il proprio.</summary>
    public static string? EffectiveTitle(string? programTitle, string? ownTitle) =>
        programTitle ?? ownTitle;

    /// <summary>
    /// Titolo da scrivere in salvataggio: immutato se la sorgente programma il titolo, quello del
    /// form altrimenti (senza sorgente e la bozza libera lo configura direttamente).
    /// </summary>
    public static string? StoredTitle(bool programmed, string? formTitle, string? currentStored) =>
        programmed ? currentStored : formTitle;

    /// <summary>
    /// Funzione appena scelta per una costruzione col solo INS: auto se è l'unico membro
    /// disponibile (VB6 DECODE_FUNCTION_PRI lo carica direttamente per richiedente e richiedente a
    /// scelta, non per il Menu Rapido), altrimenti l'utente sceglie tra i membri o da elenco.
    /// </summary>
    public static FunctionMemberPick FromFunction(IReadOnlyList<InterventoOption> members) =>
        members.Count switch
        {
            0 => new FunctionMemberPick(null, false),
            1 => new FunctionMemberPick(members[0], false),
            _ => new FunctionMemberPick(null, true),
        };
}

/// <summary>
/// Esito dei membri disponibili di una funzione: Selected il richiedente automatico, MustChoose la
/// scelta obbligatoria tra più membri.
/// </summary>
public sealed record FunctionMemberPick(InterventoOption? Selected, bool MustChoose);
