/*
 * Positional record with value equality: one field's IdCdataFld and Name, plus Obbligatorio and
 * ReadOnly flags.
 */
namespace Syrilio.Evento
{
    public sealed record WorkflowEditResultCdata(
        int IdCdataFld,
        string Name,
        bool Obbligatorio,
        bool ReadOnly);
}
