using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Syrilio.Consultazioni;

/// <summary>
/// One discriminated output shape of a <see cref="ConsultazioneTab"/>, chosen by the value
/// of the tab's ResultMode criterion. It replaces the tab's BaseSelect and appends its own
/// columns to the tab's declared ones (see <see cref="ConsultazioneTab.ForRequest"/>).
/// </summary>
public sealed record ConsultazioneTabVariant(
    /// <summary>Discriminator value. Must match a ResultMode CriterionDef option.</summary>
    string Mode,
    /// <summary>SQL SELECT for this variant, same param convention as BaseSelect.</summary>
    string BaseSelect,
    /// <summary>Extra (virtual) columns for this variant.</summary>
    IReadOnlyList<ColumnSpec> ExtraColumns);

/// <summary>
/// Module-level contract for the dynamic consultazione API. One descriptor binds
/// `module` → tabs/SQL/columns, so the SQL, the table renderer, the column metadata and
/// the projection all “know” each other and stay agreed statically.
/// </summary>
public sealed record ConsultazioneDescriptor(
    /// <summary>Producer kind, e.g. "selection", "commissione", "titolo", "pf", "sip".</summary>
    string Module,
    /// <summary>Relazione_Moduli_Tipi.tipo_kord for this producer, or <c>-1</c> for the synthetic
    /// module.</summary>
    int Kord,
    IReadOnlyList<ConsultazioneTab> Tabs,
    // Promemoria.moduli_<flag> on which to filter report='S' (e.g. "titoli_studi" →
    // Promemoria.moduli_titoli_studi). Null for the synthetic module.
    string? PromemoriaModuleFlag = null,
    // Human-readable producer label.
    string? Title = null,
    // SQL projection of each row's Schede.id, emitted as the root `id` of the synthetic
    // cross-tab CDATA entity (the field-addressable record). Null (the default) → no record
    // entity, no id, no nesting; the flat per-tab rows are still emitted.
    string? RecordIdColumn = null,
    // When non-null, the tab-grouped grid is wrapped as `SELECT <alias>.* FROM (<grid>)
    // <alias>` so the CDATA root is searchable / sortable / filterable through the hosting
    // app's standard generic record services. Null (default) keeps the unwrapped shape.
    // The alias content is hardcoded at the call site (a Moduli.alias_modulo value) — never
    // user input — so concatenation is safe.
    string? VisibilityAlias = null,
    // Whether SQL references (ConsultazioneRef: ref-only tabs, ?attach= exports) are supported
    // for this module. Defaults TRUE; host products whose client has no reference support set
    // false to keep base rows pure.
    bool SupportsReferences = true,
    // Extra SQL applied INSIDE the synthetic module's per-tab SELECTs. Written like a tab
    // WHERE fragment: no leading "WHERE"/"AND". Optional: null = tabs unfiltered.
    string? ScopeWhere = null)
{
    /// <summary>
    /// Matching ignores case, and the first of duplicate ids wins. Returns null for an unknown tab.
    /// </summary>
    public ConsultazioneTab? FindTab(string id) =>
        Tabs.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// <see cref="PromemoriaModuleFlag"/>, validated as a plain SQL identifier before it is
    /// ever concatenated into <c>moduli_&lt;flag&gt;</c>. Guarding at this boundary keeps the
    /// dynamic SQL injection-safe. Null when no flag is declared.
    /// </summary>
    public string? SafePromemoriaModuleFlag
    {
        get
        {
            if (PromemoriaModuleFlag is null) return null;
            // The check runs on every read and throws, not returns null. A bad flag therefore
            // surfaces at the first SQL build, not at construction.
            if (!IsValidIdentifier(PromemoriaModuleFlag))
                throw new InvalidOperationException(
                    $"PromemoriaModuleFlag '{PromemoriaModuleFlag}' is not a plain SQL identifier.");
            // Returned exactly as declared, with no quoting or case change. The caller adds the
            // moduli_ prefix.
            return PromemoriaModuleFlag;
        }
    }

    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits or underscores. For example, "titoli_studi" passes,
    /// while "titoli-studi", "" and accented letters fail.
    /// </summary>
    private static bool IsValidIdentifier(string s) =>
        s.Length is > 0 and <= 128 && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
}
