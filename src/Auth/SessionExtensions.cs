/*
 * Stores objects in the session as JSON strings. Reading a missing key returns default, which is
 * null for reference types.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Syrilio.Auth;

public static class SessionExtensions
{
    public static void SetObject<T>(this ISession session, string key, T value)
        => session.SetString(key, JsonSerializer.Serialize(value));

    public static T? GetObject<T>(this ISession session, string key)
    {
        var json = session.GetString(key);
        return json == null ? default : JsonSerializer.Deserialize<T>(json);
    }
}
