/*
 * Represents an API error as an HTTP status, a short code and a message, with optional field
 * details for validation; the static factories pair each status with its fixed code.
 */
using System.Net;
using System.Security.Cryptography;
using Dapper;

namespace Syrilio.Common;

public class ApiException : Exception
{
    public HttpStatusCode Status { get; }
    public string Code { get; }
    /// Campo principale a cui si riferisce l'errore.
    public string? Field { get; }
    /// Tutti i campi coinvolti nell'errore.
    public IReadOnlyList<string>? Fields { get; }
    public IReadOnlyList<(string Field, string Msg)>? Errors { get; init; }

    public ApiException(HttpStatusCode status, string code, string message,
        string? field = null, IReadOnlyList<string>? fields = null) : base(message)
    {
        Status = status;
        Code = code;
        Field = field;
        Fields = fields;
    }

    public static ApiException Forbidden(string msg) => new(HttpStatusCode.Forbidden, "FORBIDDEN", msg);
    public static ApiException NotFound(string msg) => new(HttpStatusCode.NotFound, "NOT_FOUND", msg);
    public static ApiException Conflict(string msg) => new(HttpStatusCode.Conflict, "CONFLICT", msg);
    public static ApiException Validation(string field, string msg) => new(HttpStatusCode.BadRequest, "VALIDATION", msg, field);

    public static ApiException ValidationMany(IReadOnlyList<(string Field, string Msg)> errors)
    {
        // Duplicate field names collapse in first-seen order and the first becomes Field; an empty
        // list gives a null Field and an empty message.
        var fields = errors.Select(e => e.Field).Distinct().ToList();
        // Two errors "a" and "b" give the message "- a\n- b"; a single error keeps its text
        // unprefixed.
        var single = errors.Count == 1 ? errors[0].Msg : string.Join("\n", errors.Select(e => "- " + e.Msg));
        // Errors keeps every pair, duplicates included.
        return new ApiException(HttpStatusCode.BadRequest, "VALIDATION", single, fields.FirstOrDefault(), fields) { Errors = errors.ToList() };
    }
}
