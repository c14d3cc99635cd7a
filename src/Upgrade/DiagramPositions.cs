/*
 * Step positions and flow anchor indexes parsed from one diagram's XML.
 */
namespace Syrilio.Upgrade;

public sealed record DiagramPositions(
    IReadOnlyList<StepPosition> Steps,
    IReadOnlyList<FlowDirection> Flows);
