/*
 * Immutable record pairing a nullable InterventoId with the InterventiAperti count, compared by
 * value.
 */
namespace Syrilio.AltreAnagrafiche;

public sealed record ProgramOpenResult(int? InterventoId, int InterventiAperti);
