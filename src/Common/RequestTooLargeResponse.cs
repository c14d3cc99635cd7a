/*
 * Turns a request body that exceeds the size limit into a uniform 413 response with code
 * TOO_LARGE, stating the endpoint's limit in megabytes when one is known.
 * AddRequestTooLargeResponse places TryCreate in front of the existing model-state response
 * factory. For builds the exception, and the two predicates detect the condition from exceptions
 * or error messages.
 */
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Syrilio.Common;

/// <summary>Risposta uniforme quando il corpo della richiesta supera il limite consentito.</summary>
public static class RequestTooLargeResponse
{
    public const string Code = "TOO_LARGE";

    public static IServiceCollection AddRequestTooLargeResponse(this IServiceCollection services) =>
        services.PostConfigure<ApiBehaviorOptions>(o =>
        {
            // PostConfigure captures the factory set by earlier configuration and keeps it as the
            // fallback, so other validation errors still get their usual response.
            var fallback = o.InvalidModelStateResponseFactory;
            o.InvalidModelStateResponseFactory = ctx => TryCreate(ctx) ?? fallback(ctx);
        });

    public static IActionResult? TryCreate(ActionContext ctx)
    {
        var tooLarge = ctx.ModelState.Values
            .SelectMany(v => v.Errors)
            .Any(e => IsBodyTooLarge(e.Exception) || IsBodyTooLargeMessage(e.ErrorMessage));
        if (!tooLarge) return null;
        // Status and body come from ApiExceptionHandler.Map rather than being built here.
        var (status, body) = ApiExceptionHandler.Map(For(ctx.HttpContext));
        return new ObjectResult(body) { StatusCode = (int)status };
    }

    public static ApiException For(HttpContext ctx)
    {
        // Takes the last request-size-limit metadata on the endpoint. When there is none, the
        // limit is null and the message omits the size.
        var limit = ctx.GetEndpoint()?.Metadata
            .GetOrderedMetadata<IRequestSizeLimitMetadata>()
            .LastOrDefault()?.MaxRequestBodySize;
        return new ApiException(HttpStatusCode.RequestEntityTooLarge, Code, Message(limit), null, null);
    }

    /// <summary>
    /// Integer division by 1048576 rounds down: 31457280 bytes gives 30 MB, and 5 MB plus one byte
    /// still reads 5 MB.
    /// </summary>
    public static string Message(long? limitBytes) =>
        limitBytes is long bytes && bytes > 0
            ? string.Format(CultureInfo.InvariantCulture, "Il file supera la dimensione massima consentita ({0} MB)", bytes / 1048576)
            : "Il file supera la dimensione massima consentita";

    public static bool IsBodyTooLarge(Exception? ex)
    {
        // Walks the InnerException chain so that a wrapped 413 or multipart-limit error is still
        // found.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is BadHttpRequestException bad && bad.StatusCode == StatusCodes.Status413PayloadTooLarge) return true;
            if (current is InvalidDataException && IsBodyTooLargeMessage(current.Message)) return true;
        }
        return false;
    }

    public static bool IsBodyTooLargeMessage(string? message) =>
        !string.IsNullOrEmpty(message)
        && (message.Contains("Request body too large", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Multipart body length limit", StringComparison.OrdinalIgnoreCase));
}
