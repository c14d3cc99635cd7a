/*
 * Start and end anchor indexes of one flow, keyed by id.
 */
namespace Syrilio.Upgrade;

public sealed record FlowDirection(int IdFlow, int FromPointIndex, int ToPointIndex);
