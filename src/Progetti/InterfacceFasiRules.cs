using System.Globalization;
using Syrilio.Common;

namespace Syrilio.Progetti;

public static class InterfacceFasiRules
{
    public const string MsgAlreadyInserted = "Interfaccia già inserita";
    public const int NoteMaxLen = 1000;
    public const string MsgNotInProject = "L'interfaccia selezionata non appartiene al progetto";

    public static void ValidateNote(string? note)
    {
        var err = NoteError(note);
        if (err is not null)
        {
            throw ApiException.Validation("note", err);
        }
    }

    /// <summary>
    /// A null note is accepted. The limit counts UTF-16 chars, so 1000 passes and 1001 fails.
    /// </summary>
    public static string? NoteError(string? note) =>
        note is null || note.Length <= NoteMaxLen
            ? null
            : $"Massimo {NoteMaxLen.ToString(CultureInfo.InvariantCulture)} caratteri";

    /// <summary>
    /// Drops the requested ids that are already linked, also deduplicating the
    /// request itself – so a duplicate in the request never inserts twice or
    /// throws a key violation.
    /// </summary>
    public static List<int> NotAlreadyLinked(
        IReadOnlyList<int> requested, IReadOnlyCollection<int> existing)
    {
        var linked = new HashSet<int>(existing);
        var added = new List<int>();
        foreach (var id in requested)
        {
            if (linked.Add(id))   // Add returns false for an id already linked or seen in this request
            {
                added.Add(id);
            }
        }
        // Request order is kept. Requested [5, 3, 5, 7] with existing [3] gives [5, 7].
        return added;
    }
}
