/*
 * Builds a result tab's definition and, for each request, picks the result shape to use.
 * ForRequest reads the tab's own criteria to find a result-mode criterion, or failing that a set
 * flag named after a variant. It then returns a copy whose base select is the variant's and whose
 * columns have the variant's columns appended. The copy is made with a `with` expression, so the
 * tab itself is never changed and can be reused across requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Syrilio.Consultazioni;

/// <summary>
/// A complete definition of one result table: how its rows are obtained (a base SELECT and
/// the expression identifying each record), which criteria apply, which columns exist, and
/// whether cdata / ref_cdata prefiltering is available.
/// </summary>
public sealed record ConsultazioneTab(
    string Id,
    string Label,
    string BaseSelect,
    string RecordIdExpression,
    IReadOnlyList<CriterionDef> Criteria,
    bool SupportsCdata = false,
    bool SupportsRefCdata = false,
    // Extra condition applied inside the search WHERE.
    string? InnerWhere = null,
    // Extra SELECT columns of the BaseSelect.
    IReadOnlyList<ColumnSpec>? Columns = null,
    // Optional per-tab result ordering (e.g. "acc.numero desc, conv.data_firma desc").
    string? OrderBy = null,
    // Post-processes each page of rows.
    Func<IReadOnlyList<Dictionary<string, object?>>, ConsultazioneRequest, IReadOnlyList<Dictionary<string, object?>>>? PostProcess = null,
    // Extra cdata sources used by the prefilter.
    IReadOnlyList<ConsultazioneCdataSource>? AdditionalCdataSources = null,
    // Optional condition that constrains which base rows are visible in this tab.
    string? VisibilityWhere = null,
    // Alternative result shapes of the tab, picked by the request's result mode or flag.
    // null/empty = monotype tab, everything above applies unchanged.
    IReadOnlyList<ConsultazioneTabVariant>? Variants = null,
    // Columns appended to the select list on demand only.
    IReadOnlyList<ConsultazioneOptionalColumn>? OptionalColumns = null,
    bool DistinctOnlyWithRiferimenti = false,
    // Column of the head record (e.g. "ETE.ID_EVENTO"), sent to the client with the tab metadata.
    string? HeadKeyCol = null,
    // With a tab VisibilityWhere, also apply the module visibility of the user (built from the
    // descriptor's VisibilityAlias) instead of letting the tab condition replace it.
    bool IncludeUserVisibility = false,
    // The client runs the search only when the user presses it (no search on opening).
    bool DeferUntilPressed = false)
{
    /// <summary>
    /// Names are matched case-insensitively, the first match wins if names repeat, and null means
    /// no such criterion.
    /// </summary>
    public CriterionDef? FindCriterion(string name) =>
        Criteria.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resolves the request's result-mode or flag criteria to the variant it picks, returning
    /// a copy with the variant's base select and its extra columns appended to the tab's
    /// columns (the tab itself when no variant is active).
    /// </summary>
    public ConsultazioneTab ForRequest(ConsultazioneRequest request)
    {
        if (Variants is null || Variants.Count == 0) return this;

        // A result-mode criterion picks the variant; otherwise the first set flag named
        // after a variant does.
        var mode = Criteria.FirstOrDefault(c => c.Kind == CriterionKind.ResultMode);
        string? chosen;
        // When the request omits the mode criterion, ResolveResultMode gets a default JsonElement,
        // so the criterion decides the fallback mode.
        if (mode is not null)
            chosen = request.CriteriaOrEmpty.TryGetValue(mode.Name, out var v)
                ? mode.ResolveResultMode(v)
                : mode.ResolveResultMode(default);
        else
            chosen = Criteria.FirstOrDefault(c =>
                c.Kind == CriterionKind.Flag
                && Variants.Any(v => string.Equals(v.Mode, c.Name, StringComparison.OrdinalIgnoreCase))
                && request.CriteriaOrEmpty.TryGetValue(c.Name, out var value) && value.ValueKind == JsonValueKind.True)?.Name;
        // Only a JSON true counts for a flag, so a string "true" picks nothing; with several flags
        // set, the earliest in Criteria wins.
        var variant = chosen is null ? null
            : Variants.FirstOrDefault(v => string.Equals(v.Mode, chosen, StringComparison.OrdinalIgnoreCase));
        // A chosen name that matches no variant's Mode leaves the tab unchanged.
        if (variant is null) return this;

        // For example, Columns [A, B] with ExtraColumns [C] gives [A, B, C], and null Columns
        // gives [C]. InnerWhere, OrderBy and the other properties carry over unchanged.
        return this with
        {
            BaseSelect = variant.BaseSelect,
            Columns = (Columns ?? []).Concat(variant.ExtraColumns).ToList(),
        };
    }

    /// <summary>
    /// Variant columns are found only on the copy that ForRequest returns.
    /// </summary>
    public ColumnSpec? FindColumn(string name)
        => Columns?.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
}
