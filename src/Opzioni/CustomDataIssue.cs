/*
 * Holds an immutable value pairing an integer id with message text, compared by value.
 */
namespace Syrilio.Opzioni
{
    public sealed record CustomDataIssue(int Id, string Message);
}
