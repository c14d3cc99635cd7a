/*
 * Turns preview data into display strings. Caption joins an event description with its reference
 * list, and Info builds newline-separated lines for the title, each reference and its contact
 * details, leaving out every empty field.
 */
using System.Text;

namespace Syrilio.Calendar;

/// <summary>Testo delle informazioni mostrate quando si passa sull'attività: titolo dell'evento più l'anagrafica visibile dei riferimenti.</summary>
public static class EventoPreviewText {
    public static string? Caption(string? descr, string? refs, int refCount) {
        if (string.IsNullOrWhiteSpace(refs)) return descr;
        var d = (descr ?? "").Trim();
        if (d.Length == 0) return refs;
        // With exactly one reference the reference list comes first, as in 'Rossi - Visita';
        // otherwise the description leads, as in 'Visita - Rossi,Bianchi'. A blank reference list
        // returns the description unchanged, even when it is null.
        return refCount == 1 ? $"{refs} - {d}" : $"{d} - {refs}";
    }

    public static string? Info(string? titolo, IReadOnlyList<PreviewContact> contacts) {
        var sb = new StringBuilder();
        var t = Trim(titolo);
        if (t.Length > 0) sb.Append($"Titolo: {t}\n");
        foreach (var c in contacts) {
            sb.Append($"{Trim(c.RefName)}: {Trim(c.RefValue)}");
            // When a contact id is set but its contact row is missing, only the reference line is
            // printed, with no address or phones.
            if (c.HasContact && !c.ContactFound) {
                sb.Append('\n');
                continue;
            }

            if (c.HasContact) sb.Append($" (Contatto: {Trim(c.Cognome)} {Trim(c.Nome)})");
            sb.Append('\n');
            var i = Trim(c.Indirizzo);
            var cm = Trim(c.Comune);
            if (i.Length == 0) {
                if (cm.Length > 0) sb.Append($"Indirizzo: {cm}\n");
            }
            else {
                sb.Append(cm.Length > 0 ? $"Indirizzo: {i} - {cm}\n" : $"Indirizzo: {i}\n");
            }

            Line(sb, "Telefono: ", c.Telefono);
            Line(sb, "Cellulare: ", c.Cellulare);
            Line(sb, "Email: ", c.Email);
        }

        var html = sb.ToString().TrimEnd('\n');
        // Returns null when there is no title and no contacts.
        return html.Length == 0 ? null : html;
    }

    private static void Line(StringBuilder sb, string label, string value) {
        var v = Trim(value);
        if (v.Length > 0) sb.Append(label).Append(v).Append('\n');
    }

    private static string Trim(string? s) => s?.Trim() ?? "";
}
