/*
 * Carries a reminder's start and end dates plus their day-fraction times.
 */
namespace Syrilio.Promemoria;

public sealed record PromemoriaTimes(DateTime DataInizio, double OrarioInizio, DateTime DataFine, double OrarioFine);
