namespace Syrilio.Documenti;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>Una riga dell’elenco riferimenti di un documento (riferimenti_viewer: `SELECT id_type, ref_name, ref_value`).</summary>
public sealed record ModelloRiferimentoRow(int IdType, string RefName, string RefValue);

/// <summary>
/// Le due varianti di testo dei tag "Riferimenti" e "Eventi collegati": stessa aggregazione che fa <c>doc_get_referenze</c>
/// (righe CR), con troncamento a <c>int2str_128b</c>, cioè i primi 4000 caratteri del risultato.
/// </summary>
public static class ModelloRiferimentiText
{
    // int2str_128b: 4000 caratteri (charlen<128*32).
    private const int MaxLength = 4000;

    /// <summary>Variante OD (<c>SELECT id_type, ref_name, ref_value FROM riferimenti_viewer</c>): una sezione per tipo, con l'intestazione
    /// "<c>ref_name</c>: " solo sulla prima riga del tipo, e due `CR` fra la chiusura di un tipo e l'inizio del successivo.</summary>
    /// <param name="rowsOrderedByType">Le righe del documento in ordine di id_type (come la query senza ORDER BY esplicito di OD).</param>
    public static string Riferimenti(IEnumerable<ModelloRiferimentoRow> rowsOrderedByType)
    {
        // Sections are built in input order, so rows must arrive grouped by id_type.
        var sb = new StringBuilder();
        // Null until the first row, so no separator goes before the first section.
        int? lastType = null;
        foreach (var (idType, refName, refValue) in rowsOrderedByType)
        {
            var value = (refValue ?? "").Trim();
            // Any change of id_type opens a new section; a type seen again later gets a second
            // heading.
            if (lastType != idType)
            {
                if (lastType != null) sb.Append("\r\r"); // chiusura del tipo precedente
                // Only the first row of a type supplies the heading, e.g. rows
                // (1,"A","x"),(1,_,"y"),(2,"B","z") give "A: \rx\ry\r\rB: \rz".
                sb.Append(refName ?? "").Append(": ").Append('\r').Append(value);
                lastType = idType;
            }
            else sb.Append('\r').Append(value);
        }
        // The cut is applied to the whole text, so it can fall mid-line. No rows give an empty
        // string.
        return Cap(sb.ToString());
    }

    /// <summary>Variante OD (<c>SELECT CAST(nro_evento AS VARCHAR(20)) + ' | ' + ev_overview FROM eventi WHERE eve_collegati_id_doc_push = {tag id_documento}
    /// ORDER BY nro_evento</c>, separatore `CR` <i>semplice</i> fra le righe, senza "fine listazione"): le righe arrivano già aggregate e ordinate.</summary>
    public static string EventiCollegati(IEnumerable<string> linesOrderedByNro)
        => Cap(string.Join("\r", linesOrderedByNro.Select(l => l ?? "")));

    private static string Cap(string s) => s.Length <= MaxLength ? s : s[..MaxLength];
}
