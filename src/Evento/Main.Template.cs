/*
 * Records here hold the data for one node: its geometry, executor, time window, results and
 * optional notification, checklist and dispositions.
 */
namespace Syrilio.Evento;

/// <summary>
/// Checklist and Disposizioni default to null despite their non-nullable types, so readers must
/// null-check them when omitted.
/// </summary>
public sealed record WfNodeForm(string          Key, int? Id, string BlockType, string Description, double X, double Y, double Width, double Height, bool Multiple,
                              string?        ExecutorType, int? ExecutorId, bool ExecutorIsFunction, int? IdTipoAttivita,
                              double?        OrarioInizio, double? OrarioFine,
                              List<WfResultForm> Results,
                              WfNotify?           Notify         = null,
                              List<WfDomandaForm> Checklist      = null!,   // non sempre presente
                              List<WfDisposizioneForm> Disposizioni = null!);

/// <summary>
/// One checklist question; Mandatory flags whether it must be answered.
/// </summary>
public sealed record WfDomandaForm(string Descr, string? Riferimenti, bool Mandatory, string? Note);
