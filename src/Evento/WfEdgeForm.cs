/*
 * Record carrying the data of one connection between two nodes, named by their keys, together with
 * its per-connection settings.
 */
namespace Syrilio.Evento;

/// <summary>
/// Positional record: the first eight values must be supplied, while the seven trailing ones
/// default to 0, null or false when omitted.
/// </summary>
public sealed record WfEdgeForm(
    string Key,
    int? Id,
    string FromKey,
    string ToKey,
    string? ResultKey,
    string Points,
    int? FromPointIndex,
    int? ToPointIndex,
    int DateCalculationType = 0,
    int ClosureResultType = 0,
    int? IdGravita = null,
    int PublicStatusSelectionType = 0,
    int? IdEvaPublicStatus = null,
    int? DelayDays = null,
    bool IsDateEditable = false);
