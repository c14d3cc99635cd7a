/*
 * Exposes admin-only endpoints that read or toggle a QVM area by forwarding the call to a legacy
 * HTTP endpoint. Each action checks that the caller is an administrator, then validates the area
 * name with QvmCommand. Send then builds the target URL from the QVM_BASE_URL parameter, mints a
 * token for the user and calls the endpoint with that token as Basic credentials. It reshapes the
 * JSON reply into an ok/message object, and the minted token is deleted whatever the outcome.
 */
namespace Syrilio.Qvm;

using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.QappLaunch;
using Syrilio.UserOptions;

/// <summary>Bridge applicativo verso la QVM riservato ai soli amministratori.</summary>
[ApiController]
[Route("api/user-options/qvm")]
public sealed class QvmUserController(
    CurrentUser current, UserOptionsRepository users, IDbConnectionFactory db,
    QappLaunchRepository tokens, IHttpClientFactory clients
) : ControllerBase {
    /// <summary>Verifica l'amministratore del perimetro Opzioni.</summary>
    int Admin() {
        // Throws before any caller's work starts, so a non-admin never reaches validation or the
        // legacy call.
        var id = current.RequireUser().Id; if (!users.IsAdmin(id)) throw ApiException.Forbidden("Funzione riservata all'amministratore.");
        return id;
    }

    /// <summary>Legge l'URL base della QVM dai parametri.</summary>
    string BaseUrl() {
        using var c = db.Create();
        // A null or missing value becomes an empty string, which fails the absolute-URI checks in
        // callers, so an unset parameter reads as not configured.
        return c.ExecuteScalar<string>("SELECT QVM_BASE_URL FROM TAB_PARAMETRI_1")?.Trim() ?? "";
    }

    /// <summary>Espone uno stato booleano astratto per la UI, senza credenziali o URL legacy.</summary>
    [HttpGet]
    public object Configuration() {
        Admin();
        var configured = Uri.TryCreate(BaseUrl(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
        return new { configured };
    }

    /// <summary>Legge lo stato di un'area QVM.</summary>
    [HttpGet("{area}")]
    public Task<object> Read(string area, CancellationToken ct) {
        var id = Admin();
        if (!QvmCommand.TryRead(area, out var command)) throw ApiException.Validation("area", "Area QVM non valida.");
        return Send(id, command, null, ct);
    }

    /// <summary>Forward opaco al legacy; la QVM resta l'autorità sui privilegi e sulle operazioni.</summary>
    [HttpPost("{area}")]
    public Task<object> Toggle(string area, QvmToggleRequest input, CancellationToken ct) {
        var id = Admin();
        if (!QvmCommand.TryToggle(area, input.Enabled, out var command)) throw ApiException.Validation("area", "Area QVM non valida.");
        return Send(id, command, input.Enabled, ct);
    }

    /// <summary>
    /// A null enabled means a read, sent as a GET with the area in the query string; a value means
    /// a toggle, sent as a POST with a JSON body.
    /// </summary>
    async Task<object> Send(int id, QvmCommand command, bool? enabled, CancellationToken ct) {
        if (!Uri.TryCreate($"{BaseUrl().TrimEnd('/')}/Syrilio/QappCore/QvmBackendManager", UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) throw ApiException.Validation("qvm", "QVM non configurata.");
        var token = tokens.MintToken(id);
        try {
            using var client = clients.CreateClient("UserOptionsQvm");
            using var request = new HttpRequestMessage(enabled is null ? HttpMethod.Get : HttpMethod.Post, enabled is null ? new Uri($"{uri}?area={command.Area}") : uri);
            // The credential pair is the literal user name "token" and the minted token, UTF-8
            // encoded then Base64.
            request.Headers.Authorization = new("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("token:" + token)));
            if (enabled is bool state) request.Content = JsonContent.Create(new { area = command.Area, enabled = state });
            using var response = await client.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode) throw ApiException.Validation("qvm", "La QVM ha rifiutato la richiesta. Verificare connessione e database configurato.");
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            // An errormessage property wins over every other field and always yields ok false.
            if (body.TryGetProperty("errormessage", out var error)) return new { ok = false, message = error.ToString() };
            // A missing "ok" counts as success; if present, only JSON true counts, so false,
            // "true" as a string or 1 all give false.
            var ok = !body.TryGetProperty("ok", out var okProperty) || okProperty.ValueKind == JsonValueKind.True;
            // The message comes from "response", else "message", else the whole body text.
            return new { ok, message = body.TryGetProperty("response", out var msg) ? msg.ToString()! : body.TryGetProperty("message", out msg) ? msg.ToString()! : body.ToString() };
        }
        catch (HttpRequestException) { throw ApiException.Validation("qvm", "QVM non raggiungibile."); }
        catch (JsonException) { throw ApiException.Validation("qvm", "Risposta QVM non valida."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw ApiException.Validation("qvm", "La QVM non ha risposto nel tempo previsto."); }
        finally {
            // Revoca locale del token contestuale: evita che resti valido se il legacy restituisce un rifiuto.
            using var deleteConnection = db.Create();
            // Matching on both value and user id removes only the token minted for this call.
            deleteConnection.Execute("DELETE FROM NGT_TOKENS WHERE VALUE=@token AND ID_UTENTE=@id", new { token, id });
        }
    }
}
