using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Progetti;

/// <summary>
/// Istantanea e impronta dei campi EDITABILI del progetto, usate nel confronto
/// "preserva se invariato"; l'elenco delle colonne qui sotto è l'unica cosa da toccare se il
/// form di modifica ne introduce uno nuovo.
/// </summary>
public static class ProgettoSnapshot
{
    /// <summary>
    /// I campi editabili dal form di modifica del progetto.
    /// </summary>
    public static readonly string[] Editable =
    [
        "COD_PROGETTO",
        "DESCR_PROGETTO",
        "ID_TIPO_PROGETTO",
        "ID_TIPO_PRIORITA",
        "ID_RESPONSABILE",
        "ID_CONTO",
        "ID_ARTICOLO",
        "DATA_INIZIO_PREV",
        "DATA_FINE_PREV",
        "DATA_INIZIO",
        "DATA_FINE",
        "CARTELLA_ESTERNA",
        "ID_CARTELLA_DOC",
        "PROGETTO_TIPO",
        "NOTE_HTML",
    ];

    /// <summary>Istantanea dei campi editabili letti dal DB: lo stesso insieme di chiavi che il form invia.</summary>
    public static Dictionary<string, object?> EditableSnapshotOf(IDictionary<string, object?> row)
    {
        var snapshot = new Dictionary<string, object?>(Editable.Length, StringComparer.Ordinal);
        foreach (var col in Editable)
        {
            // A column absent from row becomes null, so the snapshot always has exactly the
            // Editable keys.
            snapshot[col] = row.TryGetValue(col, out var value) ? value : null;
        }

        return snapshot;
    }

    /// <summary>Impronta dell'istantanea dei campi editabili, per il rilevamento di modifiche concorrenti.</summary>
    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new StringBuilder();
        // Ordinal sorting makes the hash independent of dictionary order.
        foreach (var key in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var v = editable[key];
            // Null and empty string both render as empty and so hash alike. ToString uses the
            // current culture, so dates and decimals can hash differently under another culture.
            sb.Append(key).Append('=').Append(v?.ToString() ?? "").Append('\n');
        }

        // SHA-256 gives 32 bytes, written below as 64 lowercase hex characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
        {
            // High nibble first, e.g. byte 0xA7 becomes "a7".
            hex.Append("0123456789abcdef"[b >> 4 & 0xf]);
            hex.Append("0123456789abcdef"[b & 0xf]);
        }

        return hex.ToString();
    }
}
