/*
 * Immutable positional record bundling three input values, with value-based equality and a
 * nullable third value.
 */
namespace Syrilio.AltreAnagrafiche;

public sealed record ProgrammaCreateInput(int IdTipoOperazione, bool IsFather, int? InsertBeforeId);
