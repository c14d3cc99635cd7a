/*
 * Two immutable records, each pairing a list of desired items with a list of known rows.
 */
using System.Collections.Generic;

namespace Syrilio.Evento;
public sealed record DisposizioniSaveInput(List<DisposizioneDesired> Rows, List<Common.KnownRow> Known);
public sealed record ChecklistSaveInput(List<ChecklistQuestion> Questions, List<Common.KnownRow> Known);
