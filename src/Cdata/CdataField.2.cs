using System.Text.Json.Serialization;

namespace Syrilio.Cdata;

/// Metadata for one LI attribute field (CMB UDG models the adapter
/// consumes): type, auto-control, bounds and control hints.
public sealed record CdataField(
    int Id,
    string Name,
    string Type,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Control,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Columns,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Options,
    bool Computed,
    bool Mandatory,
    bool ReadOnly,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Hint,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Value,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ModuleKind,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Label,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? DependsOn = null,
    /// Runtime %opCtrl cascade: per option (index-aligned with Options) its parent
    /// option id; ids come from MP_CMBOPTIONS.MCO_CMBSELLST so the full tree ships.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<int?>? OptionParents = null,
    /// Stable numeric value behind each option (MCO_CMBSELLST), index-aligned.
    /// Formula display uses it so option-typed (list/select) variables compute
    /// with their numeric value instead of the label.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<double?>? OptionValues = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Mask = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Rows = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Grouping = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Decimals = null,
    /// MCO_EDITMASK runtime input rule: nullable decimal minimum (MIN_VALUE
    /// CSV, empty = no minimum) then maximum (MAX_VALUE).
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Min = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Max = null,
    /// CF formula display: Composer-evaluated standard expression
    /// ([nullaszero=…] stripped; bracketed FLD_NO refs). Absent if unparsable.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Formula = null,
    /// Parsed [nullaszero=false] flag (default treat empty as 0).
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? NullAsZero = null,
    /// GUB ambient watermark (grayed field text).
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Watermark = null);
