/*
 * Carries the closing data of one intervention as a positional record, with flags and user
 * identifiers for notifying the responsible person and the executor.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syrilio.Interventi;

/// <summary>
/// Value equality compares all thirteen members, and every member except the identifier and both
/// flags may be null.
/// </summary>
public sealed record InterventoCloseDetails(
    int InterventoId,
    string? Cespite,
    string? Priorita,
    string? Titolo,
    string? Descrizione,
    DateTime? DataChiusura,
    string? ChiusoDa,
    string? NoteChiusura,
    bool NotifyResponsible,
    bool NotifyExecutor,
    int? ResponsabileUserId,
    int? ExecutorUserId,
    string? ExecutorEmail);
