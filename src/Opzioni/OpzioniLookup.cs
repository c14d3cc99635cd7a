using System.Text.Json.Serialization;

namespace Syrilio.Opzioni;

/// <summary>
/// One value of a lookup table: its key and its caption, optionally scoped to the value of a
/// parent key, and optionally a recipient address. The optional values are left out of the JSON
/// when null.
/// </summary>
public sealed record OpzioniLookup(object Value, string Label, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? ScopeValue = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Email = null);
