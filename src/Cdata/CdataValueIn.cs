using System.Text.Json.Serialization;

namespace Syrilio.Cdata;

/// <summary>
/// Un campo CDATA da scrivere in forma canonica. <paramref name="Prior"/> è il valore live attuale
/// (canonico), se noto.
/// </summary>
public sealed record CdataValueIn(int FieldId, string? Value, string? Prior)
{
    /// <summary>
    /// Deserialization binds FieldId and Value through this constructor; Prior starts null.
    /// </summary>
    [JsonConstructor]
    public CdataValueIn(int FieldId, string? Value) : this(FieldId, Value, null) { }
}
