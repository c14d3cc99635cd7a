/*
 * Immutable record pairing a kind string with JSON values; Key and Version default null.
 */
using System.Text.Json;

namespace Syrilio.Opzioni;

public sealed record OpzioniValidationOperation(
    string Kind,
    IReadOnlyDictionary<string, JsonElement> Values,
    IReadOnlyDictionary<string, JsonElement>? Key = null,
    string? Version = null
);
