/*
 * Immutable request records for linking a message to an item and forwarding a stored file.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Syrilio.Messaggi;

/// <summary>
/// Descrizione is optional and defaults to null when omitted.
/// </summary>
public sealed record MessaggioLinkRequest(int KordApp, int IdItem, string? Descrizione = null);
public sealed record InoltraDocumentoRequest(string Modulo, int RecordId, int FileId, ComposeRequest Messaggio);
