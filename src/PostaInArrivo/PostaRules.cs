using System.Globalization;

namespace Syrilio.PostaInArrivo;

/// <summary>Regole pure del modulo Posta in Arrivo, senza tocchi IMAP/DB/filesystem.</summary>
public static class PostaRules
{
    /// <summary>Tipi documento: corpo del messaggio e allegato.</summary>
    public const string TipoMail = "E";
    public const string TipoAllegato = "A";
    public const int MessageKeyMaxLength = 400;
    public const int MaxPage = 200;
    public const int OfficeAddinHookSubId = 99999;

    /// <summary>Chiave dedupe: il Message-ID grezzo nel formato <c>&lt;msgId&gt;</c>. Se manca il Message-ID (o è solo spazi), ricade su "ERR" + oggetto + stamp della data di ricezione. Tagliata a <see cref="MessageKeyMaxLength"/>.</summary>
    public static string MessageKey(string? messageId, string subject, DateTime received)
    {
        // Trimming before and after removing the angle brackets makes " <id> ", "<id>" and "id"
        // all give "<id>". An empty or whitespace-only ID falls back to the ERR key.
        var clean = (messageId ?? "").Trim().Trim('<', '>').Trim();
        // Without a Message-ID the key uses the unpadded stamp: 2024-03-05 09:07:02 gives
        // "202435972".
        var key = clean.Length > 0 ? $"<{clean}>" : $"ERR{subject}{LegacyStamp(received)}";
        return key.Length > MessageKeyMaxLength ? key[..MessageKeyMaxLength] : key;
    }

    /// <summary>Anno, mese, giorno, ora, minuti e secondi concatenati senza separatori né zeri iniziali.</summary>
    public static string LegacyStamp(DateTime d) => string.Concat(
        d.Year.ToString(CultureInfo.InvariantCulture),
        d.Month.ToString(CultureInfo.InvariantCulture),
        d.Day.ToString(CultureInfo.InvariantCulture),
        d.Hour.ToString(CultureInfo.InvariantCulture),
        d.Minute.ToString(CultureInfo.InvariantCulture),
        d.Second.ToString(CultureInfo.InvariantCulture));

    /// <summary>Corpo + ogni allegato, in ordine stabile (0 = mail, 1..n = allegati): l'ordine rende idempotente il ritentativo.</summary>
    public static IReadOnlyList<PostaPart> Parts(string? subject, long mailBytes, IReadOnlyList<PostaAttachment> attachments, IReadOnlyCollection<PostaArchived> archived, PostaLimits limits)
    {
        var parts = new List<PostaPart>(attachments.Count + 1);
        var oggetto = string.IsNullOrWhiteSpace(subject) ? "(senza oggetto)" : subject.Trim();
        var baseNome = PostaMime.SafeName(oggetto.Length > 100 ? oggetto[..100] : oggetto);
        parts.Add(Part(0, TipoMail, (baseNome.Length > 0 ? baseNome : "mail") + ".eml", oggetto, mailBytes, archived, limits));
        for (var i = 0; i < attachments.Count; i++)
        {
            var nome = string.IsNullOrWhiteSpace(attachments[i].Nome) ? $"allegato-{i + 1}" : attachments[i].Nome.Trim();
            parts.Add(Part(i + 1, TipoAllegato, nome, Path.GetFileNameWithoutExtension(nome), attachments[i].Bytes, archived, limits));
        }
        return parts;
    }

    private static PostaPart Part(int indice, string tipo, string nome, string descrizione, long bytes, IReadOnlyCollection<PostaArchived> archived, PostaLimits limits)
    {
        // The body matches any archived record of type E, whatever its name. Attachments match by
        // trimmed name, case-insensitive, so two attachments with the same name both count as
        // archived once one is.
        var gia = archived.FirstOrDefault(a => a.Tipo == tipo && (tipo == TipoMail || string.Equals(a.Allegato?.Trim(), nome, StringComparison.OrdinalIgnoreCase)));
        // A block reason is only worked out for parts not yet archived, so a part never carries
        // both.
        var motivo = gia is null ? Blocco(nome, bytes, limits) : null;
        var archiviabile = gia is null && motivo is null;
        return new PostaPart(indice, tipo, nome, descrizione, bytes, Selezionata: archiviabile && tipo == TipoMail, Selezionabile: archiviabile, ArchiviataIn: gia?.Dove ?? (gia is null ? null : "Già archiviata in Syrilio"), Blocco: motivo);
    }

    /// <summary>Null se archiviabile; estensioni ammesse vuote = nessun limite sul tipo di file.</summary>
    public static string? Blocco(string fileName, long bytes, PostaLimits limits)
    {
        // Size is checked before type, and a part of exactly MaxBytes passes.
        if (bytes > limits.MaxBytes)
            return "Supera la dimensione massima consentita (" + FormatMb(limits.MaxBytes) + " MB)";
        if (limits.AllowedExtensions.Count == 0)
            return null;
        // Allowed extensions must be stored lowercase without the dot: "Report.PDF" is checked as
        // "pdf".
        var ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        if (!limits.AllowedExtensions.Contains(ext))
            return ext.Length == 0 ? "File senza estensione: tipo di file non ammesso" : "Tipo di file non ammesso (" + ext + ")";
        return null;
    }

    /// <summary>
    /// 1048576 bytes is one MB, so 1572864 prints as "1.5".
    /// </summary>
    private static string FormatMb(long bytes) => (bytes / 1048576.0).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Pagina dalla fine (più recenti): ordine decrescente, poi skip/take.</summary>
    public static IReadOnlyList<uint> Page(IReadOnlyList<uint> ascending, int skip, int take)
    {
        // A take of zero or less still returns one UID.
        take = Math.Clamp(take, 1, MaxPage);
        skip = Math.Max(0, skip);
        return ascending.OrderByDescending(u => u).Skip(skip).Take(take).ToList();
    }

    /// <summary>UID piu' recenti del cursore, in ordine decrescente, al massimo <see cref="MaxPage"/>.</summary>
    public static IReadOnlyList<uint> Newer(IReadOnlyList<uint> ascending, uint afterUid)
        => ascending.Where(u => u > afterUid).OrderByDescending(u => u).Take(MaxPage).ToList();

    /// <summary>Il typed vince se presente, altrimenti la proposta; tagliata a maxLength.</summary>
    public static string Descrizione(string? typed, string proposed, int maxLength)
    {
        var d = string.IsNullOrWhiteSpace(typed) ? proposed : typed.Trim();
        return d.Length > maxLength ? d[..maxLength] : d;
    }

    /// <summary>Estensione del file archiviato: ".eml" fisso per il corpo mail, altrimenti quella del nome dell'allegato (con punto iniziale, minuscola).</summary>
    public static string Extension(PostaPart part) => part.Tipo == TipoMail ? ".eml" : Path.GetExtension(part.Nome).ToLowerInvariant();
}
