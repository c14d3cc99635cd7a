/*
 * Rules for event templates: a row-to-summary mapping for the grid, behaviour-code normalisation,
 * guards on behaviour changes and disposizioni, and the reason a deletion is blocked. Any
 * behaviour code other than 'C' counts as Normale. Merge normalises the submitted, loaded and
 * stored forms, merges them field by field over MergedFields, and then runs the same Validate used
 * on save.
 */
using Syrilio.Clifor;
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>Riepilogo per la griglia 'Modelli': id, descrizioni, comportamento, attivo
/// e flag del link configurato.</summary>
public sealed record ModelloSummary(
    int Id, string? Descr, string? Titolo, string? WorkflowType, bool Attivo,
    string? DescrClasse, string? DescrAmbito, string? DescrTipologia, bool LinkConfigurato)
{
    public static ModelloSummary FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_TEMPLATE_EVENTO"), Cols.Str(r, "DESCR_TEMPLATE"), Cols.Str(r, "DESCR_TITOLO"),
        Cols.Str(r, "WORKFLOW_TYPE"), Cols.IsY(r, "ATTIVO"), Cols.Str(r, "DESCR_CLASSE"),
        Cols.Str(r, "DESCR_AMBITO"), Cols.Str(r, "DESCR_TIPOLOGIA"), Cols.IsY(r, "LINK_CONFIGURATO"));
}

public static class ModelloRules
{
    /// <summary>Comportamenti che un modello può avere (colonna WORKFLOW_TYPE): 'C' = Workflow
    /// (attività definite nel grafo del workflow), 'N' = Normale.</summary>
    public const string Workflow = "C", Normale = "N";

    /// <summary>Campi confrontati nel controllo «campo perso» del merge (proprietà →
    /// etichetta mostrata all'utente).</summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields =
        new Dictionary<string, string>
        {
            ["IdAmbito"] = "Ambito",
            ["IdTipologia"] = "Tipologia",
            ["Descr"] = "Descrizione",
            ["Titolo"] = "Titolo",
            ["IdUtenteResp"] = "Responsabile",
            ["IsFunction"] = "Responsabile funzione",
            ["WorkflowType"] = "Comportamento",
            ["Attivo"] = "Attivo",
            ["CostoFisso"] = "Costo fisso",
            ["StartFromQmobile"] = "Avviabile da link",
            ["AllowQuickStart"] = "Avvio rapido",
            ["SupportPublicInfo"] = "Supporta info pubbliche",
            ["LinkRevision"] = "Collega revisione",
            ["EnableAi"] = "Abilita AI",
            ["AiPrompt"] = "Prompt AI",
            ["DescrEventoHtml"] = "Descrizione evento",
            ["InstructionsHtml"] = "Istruzioni",
        };

    /// <summary>
    /// Blocca il cambio di comportamento: verso 'Normale' se il modello ha eventi collegati,
    /// verso 'Workflow' se ha già disposizioni.
    /// </summary>
    public static void GuardWorkflowTypeChange(string? from, string? to, bool hasLinkedEventi, bool hasDisposizioni)
    {
        // Both sides are normalised, so a change from null to "n" counts as no change and skips
        // the guards.
        var f = NormalizeWorkflowType(from);
        var t = NormalizeWorkflowType(to);
        if (f == t) return;
        // The target is always one of the two codes, so at most one of the two checks can apply.
        if (t == Normale && hasLinkedEventi)
            throw ApiException.Validation("workflowType",
                "Impossibile passare a 'Normale': il modello ha già eventi collegati");
        if (t == Workflow && hasDisposizioni)
            throw ApiException.Validation("workflowType",
                "Impossibile passare a 'Workflow': il modello ha già disposizioni");
    }

    /// <summary>Motivo che impedisce l'eliminazione: eventi generati dal modello, oppure
    /// collegamento a un esito di checklist; null se il modello è eliminabile.</summary>
    public static string? DeleteBlockReason(bool hasEventi, bool usedByChecklistEsito)
        => hasEventi ? "Non è possibile eliminare questo modello evento in quanto ci sono degli eventi che sono stati generati da esso."
            : usedByChecklistEsito ? "Non è possibile eliminare questo modello evento in quanto è collegato ad un esito di checklist."
            : null;

    public static void GuardNoDisposizioniOnWorkflow(string? workflowType, int rowCount)
    {
        // Zero rows always passes. With one row and type "c", the type normalises to Workflow and
        // the call throws.
        if (rowCount > 0 && NormalizeWorkflowType(workflowType) == Workflow)
            throw ApiException.Validation("disposizioni",
                "Un modello a comportamento Workflow non può avere disposizioni: le attività sono definite nel grafo del workflow");
    }

    /// <summary>
    /// "c " becomes "C", while null, "", "N" and any unknown code such as "X" become "N".
    /// </summary>
    public static string NormalizeWorkflowType(string? wt)
        => ((wt ?? "").Trim().ToUpperInvariant()) == Workflow ? Workflow : Normale;

    public static ModelloForm Merge(ModelloForm f, ModelloForm loaded, ModelloForm stored)
    {
        ModelloForm Comparable(ModelloForm x)
        {
            // Il supporto info pubbliche vale solo per i modelli a comportamento Workflow
            // avviabili da link: tipo e flag vengono normalizzati prima del confronto
            // campo a campo e sul risultato del merge.
            var wt = NormalizeWorkflowType(x.WorkflowType);
            // A form with SupportPublicInfo set on a Normale template has the flag cleared here
            // rather than rejected. Because the result is normalised again, Validate never fails
            // on that rule or on the type code after a merge.
            return x with { WorkflowType = wt, SupportPublicInfo = x.SupportPublicInfo && x.StartFromQmobile && wt == Workflow };
        }

        // FieldMerge sees only normalised values, so "n" against "N" or a flag that is cleared
        // anyway never counts as a difference.
        var merged = Comparable(FieldMerge.Merge(Comparable(f), Comparable(loaded), Comparable(stored), MergedFields));
        // isCreate is false, so a merged form with no class still passes; the description and cost
        // checks still apply.
        Validate(merged, false);
        return merged;
    }

    public static void Validate(ModelloForm f, bool isCreate)
    {
        // Un modello senza descrizione lascerebbe una riga vuota nella griglia 'Modelli'.
        if (string.IsNullOrWhiteSpace(f.Descr))
            throw ApiException.Validation("descr", "La descrizione del modello è obbligatoria");
        // Un costo fisso negativo non ha senso.
        if (f.CostoFisso < 0) throw ApiException.Validation("costoFisso", "Il costo fisso non può essere negativo");
        // The raw value is checked before normalising: null and blank pass (later read as
        // Normale), and "c" passes, but "X" is rejected.
        var wt = (f.WorkflowType ?? "").Trim().ToUpperInvariant();
        if (wt != "" && wt != Workflow && wt != Normale)
            throw ApiException.Validation("workflowType", "Tipo workflow non valido (ammessi 'C' o 'N')");
        // A new template must land under a class.
        if (isCreate && f.IdClasse == null)
            throw ApiException.Validation("idClasse", "La classe è obbligatoria per un nuovo modello");
        // «Supporta info pubbliche» è ammesso solo su un modello a comportamento Workflow
        // avviabile da link.
        if (f.SupportPublicInfo && (NormalizeWorkflowType(f.WorkflowType) != Workflow || !f.StartFromQmobile))
            throw ApiException.Validation("supportPublicInfo",
                "«Supporta info pubbliche» richiede un modello a comportamento Workflow e avviabile da link");
    }
}
