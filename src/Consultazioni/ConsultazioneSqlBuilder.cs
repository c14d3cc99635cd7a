/*
 * Composes one parameterized SQL statement for a search tab. Build resolves the tab, turns the
 * request's criteria into a WHERE fragment, and wraps the tab's base select in a prologue from
 * RefColumnSql. It then adds the reference join, the visibility, pick and scope conditions, and
 * outer filters on the TEMPTABLE rows. A single parameter dictionary and name counter are shared
 * by every criterion's Emit call. The criteria fragment is built first but appended last, after
 * every other inner condition.
 */
using Syrilio.Common;
using Syrilio.Common.Visibility;

namespace Syrilio.Consultazioni;


/// <summary>Composes a consultazioni search SQL statement from a descriptor and request.</summary>
public static class ConsultazioneSqlBuilder
{
    /// <summary>
    /// Throws a validation ApiException for an unknown tab or criterion, or when Riferimenti are
    /// shown for a module without reference support. Throws InvalidOperationException when the SQL
    /// pieces lack the expected shape or a required visibility context or reference type is
    /// missing.
    /// </summary>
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
        var baseTab = descriptor.FindTab(request.TabId)
            ?? throw ApiException.Validation("tabId", "Scheda non riconosciuta: " + request.TabId);
        // The pick preset (ConsultazionePickPreset) carries no tab shape of its own: its Where,
        // RowScope and ScopeWhere are applied below.
        var tab = baseTab.ForRequest(request);

        // Parameters are set through the indexer, so a name written twice keeps its last value and
        // never raises a duplicate-key error.
        var parameters = new Dictionary<string, object?>();
        var where = new System.Text.StringBuilder();
        // The counter is shared by the explicit loop, the implicit loop and both operator blocks,
        // so each Emit gets its own prefix. For example, two selected criteria and one unselected
        // criterion get p0, p1 and p2, and the blocks continue from p3.
        var counter = 0;

        // A leading Operator group may aggregate two blocks of the remaining criteria.
        var opGroup = tab.Criteria.FirstOrDefault(c => c.Kind == CriterionKind.Operator);

        // Builds "1 = 1" followed by each named criterion's fragment. Names the tab does not know
        // are skipped silently here, unlike in the top-level loop.
        string Block(IReadOnlyList<string> names)
        {
            var conditions = new System.Text.StringBuilder("1 = 1");
            foreach (var name in names)
            {
                var criterion = tab.FindCriterion(name);
                if (criterion is null) continue;
                // A missing value leaves `value` as default(JsonElement), the same value that
                // unselected criteria receive below.
                request.CriteriaOrEmpty.TryGetValue(criterion.Name, out var value);
                conditions.Append(criterion.Emit(value, parameters, "p" + counter.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                counter++;
            }

            return conditions.ToString();
        }

        // Names in the operator group, including the operator criterion itself, are kept out of
        // the top-level loops and are matched case-insensitively.
        var grouped = opGroup is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(opGroup.OperatorLeft.Concat(opGroup.OperatorRight).Append(opGroup.Name), StringComparer.OrdinalIgnoreCase);

        // Explicitly selected criteria, in the order the client listed them.
        foreach (var selected in request.CriteriaOrEmpty)
        {
            // Every submitted key must name a tab criterion, grouped ones included, because this
            // lookup runs before the grouped check.
            var criterion = tab.FindCriterion(selected.Key)
                ?? throw ApiException.Validation("criteri", "Criterio non riconosciuto: " + selected.Key);
            if (grouped.Contains(criterion.Name)) continue;

            where.Append(criterion.Emit(selected.Value, parameters, "p" + counter.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            counter++;
        }

        // A criterion that was not selected is still emitted with an empty value.
        foreach (var criterion in tab.Criteria)
        {
            if (grouped.Contains(criterion.Name)) continue;
            // Skips criteria that the loop above has already emitted.
            if (request.CriteriaOrEmpty.ContainsKey(criterion.Name)) continue;

            where.Append(criterion.Emit(default(System.Text.Json.JsonElement), parameters, "p" + counter.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            counter++;
        }

        if (opGroup is not null)
        {
            var left = Block(opGroup.OperatorLeft);
            var right = Block(opGroup.OperatorRight);
            // Without a submitted operator value the blocks are joined with OR. For example, left
            // "1 = 1X" and right "1 = 1Y" give " AND ((1 = 1X) OR (1 = 1Y))".
            var op = request.CriteriaOrEmpty.TryGetValue(opGroup.Name, out var opValue)
                ? CriterionDef.ResolveOperator(opValue)
                : "OR";
            where.Append($" AND (({left}) {op} ({right}))");
        }

        var rif = request.Riferimenti;

        // A null Riferimenti request counts as a hidden pane.
        var showRif = rif is { Show: true };
        // Modules that own no reference table reject the Riferimenti pane outright.
        if (showRif && !descriptor.SupportsReferences)
        {
            throw ApiException.Validation(
                "riferimenti",
                "I riferimenti non sono disponibili per il modulo " + descriptor.Module + ".");
        }

        // Reference extra-information columns are used only when the pane is shown, the tab
        // supports them and a reference type is chosen; otherwise an empty list is used.
        var effectiveRefCdata = showRif && tab.SupportsRefCdata && rif!.TipoId is not null
            ? refCdataFields
            : Array.Empty<RefCdataFieldMeta>();

        var result = new System.Text.StringBuilder();
        var prologue = showRif ? RefColumnSql.WithRefFields(effectiveRefCdata) : RefColumnSql.WithoutRefFields();
        var body = StripLeadingSelect(tab.BaseSelect);

        // A DISTINCT in the base select is moved into the prologue, unless the
        // tab wants it only when the Riferimenti pane is shown.
        var trimmedBody = body.TrimStart();
        // The DISTINCT is always removed from the body. It is re-added only in the prologue, so a
        // tab that wants it only with Riferimenti loses it while the pane is hidden.
        if (trimmedBody.StartsWith("DISTINCT", StringComparison.OrdinalIgnoreCase))
        {
            body = trimmedBody["DISTINCT".Length..].TrimStart();
            if (!tab.DistinctOnlyWithRiferimenti || showRif)
            {
                var selectCut = prologue.IndexOf("(SELECT ", StringComparison.OrdinalIgnoreCase);
                if (selectCut < 0)
                {
                    throw new System.InvalidOperationException("Reference prologue has no SELECT.");
                }

                // For example, "(SELECT x" becomes "(SELECT DISTINCT x".
                prologue = prologue.Insert(selectCut + "(SELECT ".Length, "DISTINCT ");
            }
        }

        // Optional columns, checkbox-driven: each one whose criterion is true
        // emits its outer SQL at the prologue level, every other one is
        // emitted as a NULL-typed column.
        var optionalColumns = tab.OptionalColumns;
        if (optionalColumns is not null && optionalColumns.Count > 0)
        {
            // This check is case-sensitive and needs the exact text "SELECT *".
            if (!prologue.StartsWith("SELECT *", StringComparison.Ordinal))
            {
                throw new System.InvalidOperationException("Reference prologue does not open with SELECT *.");
            }

            var extraSelect = new System.Text.StringBuilder();
            foreach (var optionalColumn in optionalColumns)
            {
                // Only a JSON true selects a column; false, the string "true" or a missing key
                // give the NULL column.
                var selected = request.CriteriaOrEmpty.TryGetValue(optionalColumn.Criterion, out var flag)
                    && flag.ValueKind == System.Text.Json.JsonValueKind.True;
                var columnSql = selected ? optionalColumn.OuterSql : "CAST(NULL AS NVARCHAR(1))";
                extraSelect.Append(", ").Append(columnSql).Append(" AS ").Append(optionalColumn.Name);
            }

            // For example, column A (selected, OuterSql "X.Y") and unselected column B give
            // "SELECT *, X.Y AS A, CAST(NULL AS NVARCHAR(1)) AS B" followed by the rest of the
            // prologue.
            prologue = "SELECT *" + extraSelect + prologue[("SELECT *").Length..];
        }

        result.Append(prologue);

        // The reference join is keyed on the module's KORD, keeping the join
        // and the optional reference type filter independent.
        var from = IndexOfTopLevelFrom(body);
        if (from < 0)
        {
            throw new System.InvalidOperationException($"Base SELECT for tab '{tab.Id}' has no top-level FROM.");
        }

        // The extra-information columns go between the select list and its FROM.
        result.Append(body[..from].TrimEnd());
        // An explicit column list, even an empty one, takes precedence. The tab's own cdata
        // fields, keyed on the descriptor's KORD, are used only when that list is null.
        if (cdataColumns is not null)
        {
            foreach (var selection in cdataColumns)
            {
                result.Append(CdataColumnSql.Column(selection.Field, selection.Kord, selection.RecordIdExpression, selection.OutputName));
            }
        }
        else if (tab.SupportsCdata)
        {
            foreach (var field in cdataFields)
            {
                result.Append(CdataColumnSql.Column(field, descriptor.Kord, tab.RecordIdExpression, null));
            }
        }

        result.Append(' ').Append(body[from..]);
        if (showRif)
        {
            result.Append(RefColumnSql.Join(tab.RecordIdExpression, descriptor.Kord));
            if (rif!.TipoId is { } tipoId)
            {
                // This text follows the join text directly, so it adds to the join condition and
                // not to WHERE.
                result.Append(" AND ER.ID_EVA_REFERENCE_TYPES = @rifTipo");
                parameters["rifTipo"] = tipoId;
            }
        }

        // "1 = 1" lets every later condition start with AND.
        result.Append(" WHERE 1 = 1");

        // Visibility: a picker preset's row scope replaces the module's
        // visibility condition; otherwise the tab-declared condition or the
        // module visibility is applied, which requires a visibility context.
        if (!string.IsNullOrWhiteSpace(pick?.RowScope))
        {
            // The row scope does not require a visibility context; its parameters are added only
            // when one is present.
            result.Append(" AND (").Append(pick.RowScope).Append(')');
            if (visibility is not null)
            {
                AddVisibilityParameters(parameters, visibility);
            }
        }
        else if (!string.IsNullOrWhiteSpace(descriptor.VisibilityAlias) || !string.IsNullOrWhiteSpace(tab.VisibilityWhere))
        {
            if (visibility is null)
            {
                throw new InvalidOperationException("A visibility context is required for consultazione module '" + descriptor.Module + "'.");
            }

            // A tab-declared condition takes precedence over the module visibility built from the
            // alias.
            result.Append(!string.IsNullOrWhiteSpace(tab.VisibilityWhere)
                ? " AND (" + tab.VisibilityWhere + ")"
                : ModuleVisibility.AndWhere(descriptor.Kord, descriptor.VisibilityAlias, visibility));
            // A tab that includes the user visibility keeps the module visibility next to its own.
            if (tab.IncludeUserVisibility && !string.IsNullOrWhiteSpace(tab.VisibilityWhere)
                && !string.IsNullOrWhiteSpace(descriptor.VisibilityAlias))
            {
                result.Append(ModuleVisibility.AndWhere(descriptor.Kord, descriptor.VisibilityAlias, visibility));
            }

            AddVisibilityParameters(parameters, visibility);
        }

        if (!string.IsNullOrWhiteSpace(pick?.Where))
        {
            result.Append(" AND (").Append(pick.Where).Append(')');
            // The reference type is required only when the pick's Where uses @refTypeId, matched
            // case-sensitively.
            if (pick.Where.Contains("@refTypeId", StringComparison.Ordinal))
            {
                parameters["refTypeId"] = request.RefTypeId
                    ?? throw new InvalidOperationException("Pick '" + pick.Key + "' needs a reference type.");
            }
        }

        // The pick's ScopeWhere is used whenever it is non-null, so an empty value suppresses the
        // descriptor's scope.
        var scopeWhere = pick?.ScopeWhere ?? descriptor.ScopeWhere;
        if (!string.IsNullOrWhiteSpace(scopeWhere))
        {
            result.Append(" AND ").Append(scopeWhere);
            if (scopeWhere.Contains("@subModuleId", StringComparison.Ordinal))
            {
                // Set only when the scope uses @subModuleId; a missing SubModuleId is passed as
                // null.
                parameters["subModuleId"] = request.SubModuleId;
            }
        }

        if (!string.IsNullOrWhiteSpace(tab.InnerWhere))
        {
            result.Append(" AND ").Append(tab.InnerWhere);
            parameters["userId"] = userId;
            // tutte is 1 when seeAll is true and 2 otherwise; userId defaults to 0.
            parameters["tutte"] = seeAll ? 1 : 2;
        }

        result.Append(where);
        // Conditions after this line filter the outer TEMPTABLE rows, where reference columns such
        // as REF_VALUE and CONTACT are matched.
        result.Append(" ) TEMPTABLE WHERE 1 = 1");

        if (showRif)
        {
            if (!string.IsNullOrWhiteSpace(rif!.Valore))
            {
                result.Append(" AND REF_VALUE LIKE @rifValore");
                // Makes a contains match; for example, "abc" becomes "%abc%".
                parameters["rifValore"] = "%" + rif.Valore + "%";
            }

            if (!string.IsNullOrWhiteSpace(rif.Contatto))
            {
                result.Append(" AND CONTACT LIKE @rifContatto");
                parameters["rifContatto"] = "%" + rif.Contatto + "%";
            }
        }

        if (!string.IsNullOrWhiteSpace(tab.OrderBy))
        {
            result.Append(" ORDER BY ").Append(tab.OrderBy);
        }

        return new BuiltQuery(result.ToString(), parameters);
    }

    /// <summary>
    /// Always writes the same eleven names. The pers1 flags map to 1 or 2, ambitoVis is 2 when
    /// scope-based and 1 otherwise. The admin and cespiti flags use != false, so any value other
    /// than false, null included, gives 1.
    /// </summary>
    private static void AddVisibilityParameters(
        IDictionary<string, object?> parameters,
        VisibilityContext visibility)
    {
        parameters["idUtente"] = visibility.IdUtente;
        parameters["idDip"] = visibility.IdDipendente;
        parameters["pers1Clifor"] = visibility.CliforPers1 ? 1 : 2;
        parameters["pers1Personale"] = visibility.PersonalePers1 ? 1 : 2;
        parameters["ambitoVis"] = visibility.ScopeBased ? 2 : 1;
        parameters["tutti"] = visibility.EventiAdmin != false ? 1 : 0;
        parameters["tuttiPrg"] = visibility.ProgettiAdmin != false ? 1 : 0;
        parameters["docAdmin"] = visibility.DocumentiAdmin != false ? 1 : 0;
        parameters["cesAdmin"] = visibility.CespitiAdmin != false ? 1 : 0;
        parameters["cesPers1"] = visibility.CespitiPers1 != false ? 1 : 0;
        parameters["cesPers2"] = visibility.CespitiPers2 != false ? 1 : 0;
    }

    /// <summary>
    /// Removes only a leading SELECT keyword after whitespace; for example, "  SELECT a FROM t"
    /// becomes " a FROM t".
    /// </summary>
    private static string StripLeadingSelect(string baseSelect)
    {
        var trimmed = baseSelect.TrimStart();
        return trimmed.StartsWith("SELECT", System.StringComparison.OrdinalIgnoreCase)
            ? trimmed["SELECT".Length..]
            : trimmed;
    }

    /// <summary>
    /// Returns the index of the first FROM at parenthesis depth zero that has whitespace or a
    /// string edge on both sides, or -1 if there is none. For example, in "a, (SELECT x FROM y) b
    /// FROM t" the nested FROM is skipped and the second one is returned.
    /// </summary>
    private static int IndexOfTopLevelFrom(string body)
    {
        var depth = 0;
        for (var i = 0; i < body.Length; i++)
        {
            var ch = body[i];
            if (ch == '(') { depth++; continue; }
            if (ch == ')') { depth--; continue; }
            if (depth != 0) continue;

            // Stops once fewer than four characters remain, as FROM can no longer fit.
            if (i + 4 > body.Length) break;
            if (string.Compare(body, i, "FROM", 0, 4, System.StringComparison.OrdinalIgnoreCase) == 0
                && (i == 0 || char.IsWhiteSpace(body[i - 1]))
                && (i + 4 >= body.Length || char.IsWhiteSpace(body[i + 4])))
            {
                return i;
            }
        }

        return -1;
    }
}
