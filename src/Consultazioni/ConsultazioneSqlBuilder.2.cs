using System.Globalization;
using System.Text;
using System.Text.Json;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Core.Cdata;

namespace Syrilio.Consultazioni;

/// <summary>
/// Builds the consultazione SELECT from a declarative descriptor and the user's criteria — the
/// orchestration side of what post_legacy.php spells out per module (the legacy handlers are just
/// this in: base SELECT (compiled from its declarative FROM/WHERE) + visibility + tab block + requested
/// criteria, with the riferimenti prologue around it and embedded catalogue subqueries).
/// Port rules, from consultazioni/*.php + post_legacy.php:
///   - tab base = base-select wrapped as <c>VIS_CRITERIA = '1,'</c>;
///   - visibility clause from the module kord + alias, for top-level modules — gated by HAS_INNER_WHERE
///     when the module has a non-member alias (eventi/progetti);
///   - inner tab block (the "scheda" column) appended when HAS_INNER_WHERE, with the iframe's
///     cliente/fornitore l10clif override (e.g. <c>{l10}73</c> in eventi);
///   - criteria in the operator model. Each tab carries a declarative criteria list, and the request may
///     override a criterion's operator/values (criteria&lt;N&gt; + operatore&lt;N&gt; keyed by item id). Two
///     shapes: the simple list — operator before first criterion, applied pairwise left-to-right; and
///     the block form — a FIRST*/AND/OR/LAST* item holds a parenthesised subset of the other criteria
///     (the later * items are a second block), the blocks combine with the first marker's operator, and
///     criteria outside the blocks filter normally. See docs/ricerca/ricerca-criteri-operatore-assente-2026.md;
///   - optional Riferimenti &amp; CdC prologue (Consultazioni/*.php riferimenti branch): when enabled, the
///     base is rewritten onto the ID_RIF column, the eva_references JOIN added (+ optional type filter),
///     the riferimento-table criteria appended inside the TEMPTABLE wrapper, and the CdC census columns
///     injected after the id columns.
/// (The request's projection is carried but not applied — the consultazione columns are fixed per tab,
/// like the legacy COLUMN_SHOW string.)
/// </summary>
public static class ConsultazioneSqlBuilder
{
    public static BuiltQuery Build(
        ConsultazioneDescriptor descriptor,
        ConsultazioneRequest request,
        IReadOnlyList<CdataFieldMeta> cdataFields,
        IReadOnlyList<RefCdataFieldMeta> refCdataFields,
        int userId = 0,
        bool seeAll = false,
        VisibilityContext? visibility = null,
        IReadOnlyList<CdataColumnSelection>? cdataColumns = null,
        ConsultazionePickPreset? pick = null)
    {
        // The tab is resolved per request, and an unknown tab id is reported as a validation error
        // on tabId.
        var tab = (descriptor.FindTab(request.TabId)
                   ?? throw ApiException.Validation("tabId", $"Scheda non riconosciuta: {request.TabId}"))
            .ForRequest(request);

        // All clauses write into this one dictionary. Fixed keys such as userId or rifTipo are
        // overwritten if set twice, so only one value per name reaches the query.
        var parameters = new Dictionary<string, object?>();
        var where = new StringBuilder();
        var counter = 0;

        // Operator override (block form vs simple list) — see docs/ricerca/ricerca-criteri-operatore-assente-2026.md.
        var blockItem = tab.Criteria.FirstOrDefault(c => c.Kind == CriterionKind.Operator);
        string Block(IReadOnlyList<string> names)
        {
            // Emitted fragments are appended bare, so this seed gives them a left-hand side. With
            // no matching names, the block reduces to 1 = 1.
            var b = new StringBuilder("1 = 1");
            foreach (var name in names)
            {
                var c = tab.FindCriterion(name);
                if (c is not null)
                    b.Append(c.Emit(
                        request.CriteriaOrEmpty.TryGetValue(c.Name, out var bv) ? bv : default(JsonElement),
                        parameters, "p" + counter++.ToString(CultureInfo.InvariantCulture)));
            }
            return b.ToString();
        }
        // The operator item's own name is included so its value is never emitted as an ordinary
        // filter. Names match case-insensitively, in line with the request's keys.
        var inBlocks = blockItem is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(blockItem.OperatorLeft.Concat(blockItem.OperatorRight).Append(blockItem.Name),
                                  StringComparer.OrdinalIgnoreCase);

        // 1) the criteria the user actually sent, in the order they came in
        foreach (var crit in request.CriteriaOrEmpty)
        {
            // An unknown criterion key rejects the whole request before any SQL is built.
            var c = tab.FindCriterion(crit.Key)
                    ?? throw ApiException.Validation("criteri", $"Criterio non riconosciuto: {crit.Key}");
            // Criteria owned by a block are emitted only inside that block. Emitting them here too
            // would apply the same filter twice, outside the and/or grouping.
            if (inBlocks.Contains(c.Name)) continue;            // owned by the operator block below
            where.Append(c.Emit(crit.Value, parameters, "p" + counter++.ToString(CultureInfo.InvariantCulture)));
        }

        // 2) the tab's defaults (thresholds/open-state) for every criterion the user didn't send
        foreach (var crit in tab.Criteria)
        {
            // This skips criteria owned by a block, just as the loop above does. Block defaults
            // come from Block(), which passes a default JsonElement for unsent names.
            if (inBlocks.Contains(crit.Name)) continue;
            if (!request.CriteriaOrEmpty.ContainsKey(crit.Name))
                where.Append(crit.Emit(default, parameters, "p" + counter++.ToString(CultureInfo.InvariantCulture)));
        }

        // 3) the operator block: two parenthesised subsets joined by the chosen operator (an absent
        //    operator item on the wire = the configured default, OR)
        if (blockItem is not null)
        {
            var a = Block(blockItem.OperatorLeft);
            var b = Block(blockItem.OperatorRight);
            // When the request does not carry the operator item, the blocks are joined with OR.
            var op = request.CriteriaOrEmpty.TryGetValue(blockItem.Name, out var ov)
                ? CriterionDef.ResolveOperator(ov) : "OR";
            where.Append($" AND (({a}) {op} ({b}))");
        }

        // ---- optional Riferimenti & CdC prologue (post_legacy.php riferimenti branch port) ----
        var rif = request.Riferimenti;
        var rifOn = rif is { Show: true };
        if (rifOn && !descriptor.SupportsReferences)
            throw ApiException.Validation("riferimenti", $"I riferimenti non sono disponibili per il modulo {descriptor.Module}.");
        // the table holds (or holds slots for) the selected type's fields only; without a type there is none
        var rifFields = rifOn && tab.SupportsRefCdata && rif!.TipoId is not null
            ? refCdataFields
            : Array.Empty<RefCdataFieldMeta>();
        var rifSel = new StringBuilder();

        var projection = rifOn ? RefColumnSql.WithRefFields(rifFields) : RefColumnSql.WithoutRefFields();
        var body = StripLeadingSelect(tab.BaseSelect);
        // a DISTINCT in the base select lands inside the census subquery rather than the outer SELECT
        // (the legacy quirk for collatori, the only module with one: select(f).* , (SELECT distinct ...))
        var trimmedBody = body.TrimStart();
        if (trimmedBody.StartsWith("DISTINCT", StringComparison.OrdinalIgnoreCase))
        {
            // The DISTINCT goes right after the first "(SELECT " in the projection. It then
            // applies to the census subquery and not to the outer SELECT.
            var prologueAt = projection.IndexOf("(SELECT ", StringComparison.OrdinalIgnoreCase);
            if (prologueAt < 0) throw new InvalidOperationException("Reference prologue has no SELECT.");
            projection = projection.Insert(prologueAt + "(SELECT ".Length, "DISTINCT ");
            // DISTINCT is removed from the body so it doesn't appear twice once the body follows
            // the projection.
            body = trimmedBody[("DISTINCT".Length)..].TrimStart();
        }

        rifSel.Append(projection);
        var fromAt = IndexOfTopLevelFrom(body);
        if (fromAt < 0) throw new InvalidOperationException($"Base SELECT for tab '{tab.Id}' has no top-level FROM.");
        rifSel.Append(body[..fromAt].TrimEnd());                    // the select expressions
        // A non-null selection replaces the tab's default custom-field columns, even when it is
        // empty.
        if (cdataColumns is not null)
        {
            foreach (var selection in cdataColumns)
                rifSel.Append(CdataColumnSql.Column(
                    selection.Field,
                    selection.Kord,
                    selection.RecordIdExpression,
                    selection.OutputName));
        }
        else if (tab.SupportsCdata)
        {
            foreach (var field in cdataFields)                      // $resultsCountCdata: the sorter appended after the ID columns
                rifSel.Append(CdataColumnSql.Column(field, descriptor.Kord, tab.RecordIdExpression, null));
        }
        // The body from the top-level FROM onward follows the select expressions and the extra
        // columns unchanged.
        rifSel.Append(' ').Append(body[fromAt..]);
        if (rifOn)
        {
            rifSel.Append(RefColumnSql.Join(tab.RecordIdExpression, descriptor.Kord));
            if (rif!.TipoId is { } tipoId)
            {
                rifSel.Append(" AND ER.ID_EVA_REFERENCE_TYPES = @rifTipo");
                parameters["rifTipo"] = tipoId;
            }
        }
        // The outer wrapper filter is 1=1 in legacy. A same-naming collision here is inside the
        // subquery, where base FROM/WHERE alone does not determine the legacy-only A/B alias.
        rifSel.Append(" WHERE 1 = 1");

        // A pick row scope replaces the module and tab visibility clause. The visibility
        // parameters are bound only when a context is supplied.
        if (!string.IsNullOrWhiteSpace(pick?.RowScope))
        {
            rifSel.Append(" AND (").Append(pick.RowScope).Append(')');
            if (visibility is not null) AddVisibilityParameters(parameters, visibility);
        }
        // top-level modules won't back up the visibility filter with a tab inner_where (which already
        // carries [kord].id_utente_...), so the descriptor supplies it instead
        else if (!string.IsNullOrWhiteSpace(descriptor.VisibilityAlias)
                 || !string.IsNullOrWhiteSpace(tab.VisibilityWhere))
        {
            // A module that declares visibility fails without a context instead of returning
            // unfiltered rows.
            if (visibility is null)
                throw new InvalidOperationException(
                    $"A visibility context is required for consultazione module '{descriptor.Module}'.");
            // The tab's own visibility clause takes precedence over the clause built from the
            // descriptor's kord and alias.
            rifSel.Append(!string.IsNullOrWhiteSpace(tab.VisibilityWhere)
                ? " AND (" + tab.VisibilityWhere + ")"
                : ModuleVisibility.AndWhere(descriptor.Kord, descriptor.VisibilityAlias!, visibility));
            AddVisibilityParameters(parameters, visibility);
        }

        if (!string.IsNullOrWhiteSpace(pick?.Where))
        {
            rifSel.Append(" AND (").Append(pick.Where).Append(')');
            // The reference type is bound only when the pick clause refers to @refTypeId, and it
            // is required in that case.
            if (pick.Where.Contains("@refTypeId", StringComparison.Ordinal))
                parameters["refTypeId"] = request.RefTypeId
                    ?? throw new InvalidOperationException($"Pick '{pick.Key}' needs a reference type.");
        }

        // Only a null pick scope falls back to the descriptor's scope. An empty or blank pick
        // scope suppresses it, and no scope filter is added.
        var globalWhere = pick?.ScopeWhere ?? descriptor.ScopeWhere;
        if (!string.IsNullOrWhiteSpace(globalWhere))
        {
            rifSel.Append(" AND ").Append(globalWhere);
            if (globalWhere.Contains("@subModuleId", StringComparison.Ordinal))
                parameters["subModuleId"] = request.SubModuleId;
        }

        // the inner_where `ad` column + the @userId/@tutte placeholders (ad is only meaningful
        // with the params bound, so they go together)
        if (!string.IsNullOrWhiteSpace(tab.InnerWhere))
        {
            rifSel.Append(" AND ").Append(tab.InnerWhere);
            parameters["userId"] = userId;
            // seeAll maps to 1, otherwise 2, matching the 1/2 flag convention used by the
            // visibility parameters.
            parameters["tutte"] = seeAll ? 1 : 2;
        }
        // The user's criteria go last inside the subquery, after every scope and visibility
        // clause. Each fragment is AND-joined onto the chain started by " WHERE 1 = 1".
        rifSel.Append(where);                                       // the user's criteria

        // This closes the derived table the projection opens. The reference value and contact
        // filters below run against its output columns.
        rifSel.Append(" ) TEMPTABLE WHERE 1 = 1");                  // legacy wraps and filters again
        if (rifOn)
        {
            if (!string.IsNullOrWhiteSpace(rif!.Valore))
            {
                rifSel.Append(" AND REF_VALUE LIKE @rifValore");
                // Wrapping the value in % makes this a contains match. For example, "abc" becomes
                // "%abc%".
                parameters["rifValore"] = "%" + rif.Valore + "%";
            }
            if (!string.IsNullOrWhiteSpace(rif.Contatto))
            {
                rifSel.Append(" AND CONTACT LIKE @rifContatto");
                parameters["rifContatto"] = "%" + rif.Contatto + "%";
            }
        }

        if (!string.IsNullOrWhiteSpace(tab.OrderBy))
            rifSel.Append(" ORDER BY ").Append(tab.OrderBy);

        return new BuiltQuery(rifSel.ToString(), parameters);
    }

    /// <summary>Unified visibility + request parameters shared by the top-level filter.</summary>
    private static void AddVisibilityParameters(
        IDictionary<string, object?> parameters, VisibilityContext visibility)
    {
        // Several flags use 1/2 here rather than 1/0, and ambitoVis is inverted (scope-based = 2).
        // The SQL placeholders depend on these exact values.
        parameters["idUtente"] = visibility.IdUtente;
        parameters["idDip"] = visibility.IdDipendente;
        parameters["pers1Clifor"] = visibility.CliforPers1 ? 1 : 2;
        parameters["pers1Personale"] = visibility.PersonalePers1 ? 1 : 2;
        parameters["ambitoVis"] = visibility.ScopeBased ? 2 : 1;
        // "!= false" treats null as true, so an unset admin or pers flag binds 1.
        parameters["tutti"] = visibility.EventiAdmin != false ? 1 : 0;
        parameters["tuttiPrg"] = visibility.ProgettiAdmin != false ? 1 : 0;
        parameters["docAdmin"] = visibility.DocumentiAdmin != false ? 1 : 0;
        parameters["cesAdmin"] = visibility.CespitiAdmin != false ? 1 : 0;
        parameters["cesPers1"] = visibility.CespitiPers1 != false ? 1 : 0;
        parameters["cesPers2"] = visibility.CespitiPers2 != false ? 1 : 0;
    }

    // --- helpers -------------------------------------------------------------

    /// <summary>Drops the base select's leading "SELECT " while keeping its FROM/WHERE as the body.</summary>
    private static string StripLeadingSelect(string baseSelect)
    {
        var trimmed = baseSelect.TrimStart();
        // The prefix is removed only when present. Otherwise the trimmed text is used unchanged as
        // the body.
        return trimmed.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
            ? trimmed["SELECT".Length..]
            : trimmed;
    }

    /// <summary>
    /// Index of the FROM that begins the top-level FROM clause skipping over balanced parentheses,
    /// so a select-list subquery's own FROM is not mistaken for it — the base FROM AS S LEFT JOIN follows.
    /// </summary>
    private static int IndexOfTopLevelFrom(string body)
    {
        var depth = 0;
        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            // Parentheses are counted so that a FROM inside a select-list subquery is skipped. For
            // "a, (SELECT x FROM t) y FROM s" the index returned is the second FROM. A match must
            // be the whole word, with whitespace or a string boundary on each side, so column
            // names such as FROM_DATE are not matched.
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (depth == 0 && i + 4 <= body.Length
                                && string.Compare(body, i, "FROM", 0, 4, StringComparison.OrdinalIgnoreCase) == 0
                                && (i == 0 || char.IsWhiteSpace(body[i - 1]))
                                && (i + 4 == body.Length || char.IsWhiteSpace(body[i + 4])))
                return i;
        }
        return -1;
    }
}
