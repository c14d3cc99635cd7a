/*
 * Two immutable result records: the verbs one calendar card offers, and the actions allowed inside
 * the intervento a kind-9 card carries, each with an all-false None value.
 */
namespace Syrilio.Calendar;

/// <summary>
/// What the caller is allowed to do with one agenda card. Open is always offered; the other verbs depend on the card's kind, its state and the caller's privileges. Checklist is withheld for memo.
/// </summary>
public sealed record ImpegnoActions(bool Open, bool Close, bool Move, bool Delete, bool OpenIntervento = false, bool CloseIntervento = false, bool Checklist = false, bool OpenRegistrazione = false) {
    /// <summary>
    /// All eight flags are false, Open included, unlike every result For returns.
    /// </summary>
    public static readonly ImpegnoActions None = new(false, false, false, false, false, false, false, false);
}

/// <summary>What the caller may do inside the intervento a kind-9 card carries.</summary>
public sealed record InterventoActionPrivileges(bool Execute, bool Insert, bool Update) {
    public static readonly InterventoActionPrivileges None = new(false, false, false);
}
