using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Regole di business del Modello (portate da EVE_SVR i_check_tipo_validita di
/// d_temp_evento + controlli di eliminazione/cambio workflow). Funzioni pure e statiche,
/// testabili senza database.
/// </summary>
public static class ModelloRules
{
    public const string Workflow = "C";
    public const string Normale = "N";
    /// <summary>Audit, §8.4 c.12-16.</summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields =
        new Dictionary<string, string>
        {
            ["IdAmbito"] = "Ambito", ["IdTipologia"] = "Tipologia", ["Descr"] = "Descrizione",
            ["Titolo"] = "Titolo", ["IdUtenteResp"] = "Responsabile", ["IsFunction"] = "Responsabile funzione",
            ["WorkflowType"] = "Comportamento", ["Attivo"] = "Attivo", ["CostoFisso"] = "Costo fisso",
            ["StartFromQmobile"] = "Avviabile da link", ["AllowQuickStart"] = "Avvio rapido",
            ["SupportPublicInfo"] = "Supporta info pubbliche", ["LinkRevision"] = "Collega revisione",
            ["EnableAi"] = "Abilita AI", ["AiPrompt"] = "Prompt AI",
            ["DescrEventoHtml"] = "Descrizione evento", ["InstructionsHtml"] = "Istruzioni",
        };

    /// <summary>Per-campo (CONVENTIONS.md §4.7) con un'eccezione: il campo
    /// derivato SupportPublicInfo viene
    /// normalizzato su entrambi i lati (f e copie) prima della merge così che
    /// il confronto resti sui campi di base.</summary>
    public static ModelloForm Merge(ModelloForm f, ModelloForm loaded, ModelloForm stored)
    {
        // Applied to the form, the loaded copy and the stored copy, so a value that only differs
        // by normalisation is not seen as a concurrent change.
        ModelloForm Comparable(ModelloForm x)
        {
            var wt = NormalizeWorkflowType(x.WorkflowType);
            // SupportPublicInfo holds only for a workflow model that can start from a link;
            // otherwise it is forced to false.
            return x with { WorkflowType = wt, SupportPublicInfo = x.SupportPublicInfo && x.StartFromQmobile && wt == Workflow };
        }
        // The merged result is normalised again because the merge can combine fields taken from
        // different sides into a disallowed pairing.
        var merged = Comparable(FieldMerge.Merge(Comparable(f), Comparable(loaded), Comparable(stored), MergedFields));
        // Validated as an update, so a missing class is not an error here.
        Validate(merged, false);
        return merged;
    }

    /// <summary>"C" → workflow, qualunque altro (anche vuoto) → normale.</summary>
    public static string NormalizeWorkflowType(string? wt)
        => (wt ?? "").Trim().ToUpperInvariant() == Workflow ? Workflow : Normale;

    /// <summary>
    /// An empty workflow type is valid and means normal; any value other than "C" or "N" is
    /// rejected.
    /// </summary>
    public static void Validate(ModelloForm f, bool isCreate)
    {
        if (string.IsNullOrWhiteSpace(f.Descr))
            throw ApiException.Validation("descr", "La descrizione del modello è obbligatoria");
        if (f.CostoFisso < 0)
            throw ApiException.Validation("costoFisso", "Il costo fisso non può essere negativo");
        var wt = (f.WorkflowType ?? "").Trim().ToUpperInvariant();
        if (wt != "" && wt is not (Workflow or Normale))
            throw ApiException.Validation("workflowType", "Tipo workflow non valido (ammessi 'C' o 'N')");
        if (isCreate && f.IdClasse is null)
            throw ApiException.Validation("idClasse", "La classe è obbligatoria per un nuovo modello");
        // Uses the normalised type, so a blank workflow type counts as normal and fails this
        // check.
        if (f.SupportPublicInfo && (NormalizeWorkflowType(f.WorkflowType) != Workflow || !f.StartFromQmobile))
            throw ApiException.Validation("supportPublicInfo",
                "«Supporta info pubbliche» richiede un modello a comportamento Workflow e avviabile da link");
    }

    /// <summary>Blocca il cambio di comportamento se incompatibile con eventi o disposizioni esistenti.</summary>
    public static void GuardWorkflowTypeChange(string? from, string? to, bool hasLinkedEventi, bool hasDisposizioni)
    {
        var nf = NormalizeWorkflowType(from);
        var nt = NormalizeWorkflowType(to);
        // Comparison is on normalised values, so "c" to "C" or "" to "N" is not a change.
        if (nf == nt) return;
        // Each direction has its own guard: leaving workflow is blocked by linked events, entering
        // it by existing disposizioni.
        if (nt == Normale && hasLinkedEventi)
            throw ApiException.Validation("workflowType",
                "Impossibile passare a 'Normale': il modello ha già eventi collegati");
        if (nt == Workflow && hasDisposizioni)
            throw ApiException.Validation("workflowType",
                "Impossibile passare a 'Workflow': il modello ha già disposizioni");
    }

    /// <summary>Messaggio leggibile se l'eliminazione è bloccata, null se consentita.</summary>
    public static string? DeleteBlockReason(bool hasEventi, bool usedByChecklistEsito)
    {
        // Events are checked first, so when both conditions hold only the events message is
        // returned.
        if (hasEventi) return "Non è possibile eliminare questo modello evento in quanto ci sono degli eventi che sono stati generati da esso.";
        if (usedByChecklistEsito) return "Non è possibile eliminare questo modello evento in quanto è collegato ad un esito di checklist.";
        return null;
    }

    /// <summary>Un modello Workflow non può avere disposizioni (relic di
    /// EVE_SR: storicamente le attività erano associate a disposizioni; in
    /// questo porting le attività sono definite nel grafo del workflow). Guard
    /// applicato lato server a ogni mutazione del Modello/disposizioni.</summary>
    public static void GuardNoDisposizioniOnWorkflow(string? workflowType, int rowCount)
    {
        // A row count of zero or less never blocks, whatever the workflow type.
        if (rowCount > 0 && NormalizeWorkflowType(workflowType) == Workflow)
            throw ApiException.Validation("disposizioni",
                "Un modello a comportamento Workflow non può avere disposizioni: "
                + "le attività sono definite nel grafo del workflow");
    }
}
