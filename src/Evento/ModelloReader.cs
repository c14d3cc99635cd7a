/*
 * Maps a template's detail row to the smaller record the wizard needs, returning null when the
 * repository finds no template. ModelloSnapshot turns a set of editable fields into a version
 * string. It writes one key=value line per key in ordinal key order, hashes the text with SHA-256
 * and returns 64 lowercase hex characters, so the same fields give the same string whatever the
 * dictionary order.
 */
using Syrilio.Clifor;
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>Legge i pochi campi del modello che servono al wizard.</summary>
public sealed class ModelloReader : IModelloReader
{
    private readonly EventoRepository _repo;

    public ModelloReader(EventoRepository repo)
    {
        _repo = repo;
    }

    public ModelloWizardInfo? Get(int modelloId)
    {
        var m = _repo.FindModelloDetail(modelloId);
        if (m is null) return null;
        return new ModelloWizardInfo(m.StartFromQmobile, m.Descr, m.Titolo, m.DescrClasse, m.DescrAmbito,
            m.DescrTipologia, m.Responsabile, m.IdAmbito, m.IdTipologia, m.WorkflowType,
            m.SupportPublicInfo, m.InstructionsHtml, m.IdClasse);
    }
}

/// <summary>
/// Versione per il controllo di concorrenza ottimistica: hash SHA-256 (esadecimale
/// minuscolo) dei campi modificabili, in ordine di chiave, una riga "chiave=valore" per campo.
/// </summary>
public static class ModelloSnapshot
{
    public static string Hash(IDictionary<string, object?> editable)
    {
        var sb = new System.Text.StringBuilder();
        // A null value is written as empty, so null and "" give the same hash.
        foreach (var k in editable.Keys.OrderBy(k => k, StringComparer.Ordinal))
            sb.Append(k).Append('=').Append(editable[k] ?? "").Append('\n');
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new System.Text.StringBuilder(bytes.Length * 2);
        // Each byte becomes two digits, high nibble first: 0xA3 gives "a3".
        foreach (var b in bytes) { hex.Append("0123456789abcdef"[b >> 4]); hex.Append("0123456789abcdef"[b & 0xF]); }
        return hex.ToString();
    }
}
