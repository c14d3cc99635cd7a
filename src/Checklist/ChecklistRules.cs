using Syrilio.Common;

namespace Syrilio.Checklist;

/// <summary>
/// Regole di validazione delle check list: descrizione obbligatoria e di lunghezza massima
/// MaxDescrTipo, tipologia obbligatoria e ammessa, domande non vuote.
/// </summary>
public static class ChecklistRules
{
    public const int MaxDescrTipo = 80;
    public const int MaxRiferimenti = 256;
    public const string NuovaCheckList = "Nuova CheckList";
    public const string NuovaDomanda = "Nuova domanda";

    /// <summary>Tipologie di check list ammesse.</summary>
    public static readonly IReadOnlyList<string> Tipologie = ["P", "A", "E", "I"];

    /// <summary>
    /// Errori di validazione: chiave = nome del campo, valore = messaggio.
    /// </summary>
    public static IReadOnlyList<(string Key, string Message)> Validate(
        string? descr, string? tipologia, IReadOnlyList<string?> domande)
    {
        var errori = new List<(string Key, string Message)>();

        // Whitespace-only descriptions count as missing. Length is checked on the untrimmed text.
        if (string.IsNullOrWhiteSpace(descr))
            errori.Add(("descr", "La descrizione della check list non è stata indicata!"));
        else if (descr.Length > MaxDescrTipo)
            errori.Add(("descr", $"La descrizione della check list supera i {MaxDescrTipo} caratteri."));

        if (string.IsNullOrWhiteSpace(tipologia))
            errori.Add(("tipologia", "La tipologia della check list non è stata indicata!"));
        else if (!Tipologie.Contains(tipologia))
            errori.Add(("tipologia", "Tipologia non valida: " + tipologia + "."));

        // Una domanda vuota è un errore di validazione.
        for (int i = 0; i < domande.Count; i++)
            if (string.IsNullOrWhiteSpace(domande[i]))
                errori.Add(($"domande[{i}]", $"La domanda n.ro {i + 1} è vuota!"));

        // All errors are collected rather than stopping at the first one, so the client can mark
        // every field at once.
        return errori;
    }

    public static void Require(string? descr, string? tipologia, IReadOnlyList<string?> domande)
    {
        var errori = Validate(descr, tipologia, domande);
        // Throws one exception that carries every error; an empty list means valid.
        if (errori.Count > 0)
            throw ApiException.ValidationMany(errori);
    }

    /// <summary>
    /// SEQUENZA di una domanda dato il suo indice 0-based: 1, 2, 3…
    /// </summary>
    public static int SequenzaFor(int index) => index + 1;

    /// <summary>Tronca i riferimenti a MaxRiferimenti caratteri.</summary>
    public static string? ClampRiferimenti(string? riferimenti) =>
        riferimenti is not null && riferimenti.Length > MaxRiferimenti
            ? riferimenti[..MaxRiferimenti]
            : riferimenti;
}
