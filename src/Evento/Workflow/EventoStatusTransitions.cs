/*
 * Enums for a close decision and event statuses; EventStatus values are explicit and jump from 3
 * to 8.
 */
#nullable enable

namespace Syrilio.Evento.Workflow;

public enum CloseGate { Allow, Confirm, Block }

public enum EventStatus
{
    Immesso = 1,
    InAnalisi = 2,
    InAttuazione = 3,
    Attuato = 8,
}
