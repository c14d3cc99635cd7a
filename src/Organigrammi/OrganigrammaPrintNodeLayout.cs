/*
 * Pairs an integer id with float X and Y coordinates.
 */
namespace Syrilio.Organigrammi;

public sealed record OrganigrammaPrintNodeLayout(int Id, float X, float Y);
