/*
 * Immutable record carrying JSON values, optional key and version; AllowPartialDelete defaults
 * false.
 */
using System.Text.Json;

namespace Syrilio.Opzioni;

public sealed record OpzioniWrite(
    IReadOnlyDictionary<string, JsonElement> Values,
    IReadOnlyDictionary<string, JsonElement>? Key = null,
    string? Version = null,
    bool AllowPartialDelete = false
);
