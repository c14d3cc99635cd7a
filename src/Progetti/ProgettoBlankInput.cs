/*
 * Pairs an optional parent project id with a required project type id.
 */
namespace Syrilio.Progetti;

public sealed record ProgettoBlankInput(int? IdProgettoPadre, int IdTipoProgetto);
