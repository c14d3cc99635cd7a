/*
 * Request records pairing an activity form with its target project id.
 */
namespace Syrilio.Progetti;

public sealed record RegAttivitaCreate(int IdProgetto, ProgettoAttivitaForm Form);
/// <summary>
/// OriginalIdProgetto is optional and stays null unless given.
/// </summary>
public sealed record RegAttivitaUpdate(int IdProgetto, ProgettoAttivitaForm Form, int? OriginalIdProgetto = null);
