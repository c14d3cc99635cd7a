
/*
 * Immutable records that carry the inputs for duplicating an evento: a new date with three copy
 * flags, optional edits, per-activity date and hours changes, and draft disposizioni.
 */
namespace Syrilio.Evento.Duplica;

public sealed record DuplicaOptions(
    DateTime NewDate,
    bool     CopyRiferimenti,
    bool     CopyCdata,
    bool     CopyChecklistNote);

/// <summary>
/// Every parameter defaults to null, so callers can set any subset by name; record equality
/// compares the list members by reference, not by content.
/// </summary>
public sealed record DuplicaEdits(
    string?                              Titolo              = null,
    DateTime?                             DataEvento          = null,
    int?                                  IdAmbito            = null,
    int?                                  IdTipologia         = null,
    int?                                  IdUtenteResp        = null,
    IReadOnlyList<DispEditIn>?           DisposizioniEdits   = null,
    IReadOnlyList<CostoIn>?              Costi               = null,
    decimal?                              CostoFisso          = null,
    IReadOnlyList<DuplicaDraftDisposizione>? Disposizioni     = null,
    IReadOnlyList<DuplicaDraftRiferimento>?  Riferimenti      = null);

public sealed record DispEditIn(
    int         IdAttivita,
    DateTime?   DataPrevista,
    decimal?    Ore);

/// <summary>
/// SourceIdAttivita has no default and must always be passed, though it may be null.
/// </summary>
public sealed record DuplicaDraftDisposizione(
    int?                    SourceIdAttivita,
    DateTime?               DataPrevista  = null,
    decimal?                Ore           = null,
    int?                    IdRespAttivita = null,
    bool?                   IsFunction     = null,
    string?                 Descr          = null,
    EventoDisposizioneForm? Form           = null);
