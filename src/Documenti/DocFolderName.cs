using Syrilio.Common;

namespace Syrilio.Documenti;

/// <summary>
/// Name of an archive folder as created or renamed: trimmed, required, at most 80 characters
/// (DOC_CARTELLE.DESCR_CARTELLA).
/// </summary>
public static class DocFolderName
{
    public const int MaxLength = 80;

    public static string Normalize(string? descr)
    {
        var name = (descr ?? "").Trim();
        if (name.Length == 0)
            throw ApiException.Validation("descr", "Il nome della cartella è obbligatorio");
        if (name.Length > MaxLength)
            throw ApiException.Validation("descr", "Il nome della cartella può contenere al massimo 80 caratteri");
        return name;
    }
}
