/*
 * One step's position and size in grid units, keyed by id.
 */
namespace Syrilio.Upgrade;

public sealed record StepPosition(int IdStep, double X, double Y, double Width, double Height);
