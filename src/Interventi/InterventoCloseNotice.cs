/*
 * Decides, without touching the database, who receives the close-out notice for an intervention,
 * and builds its subject and body text. Plan turns the close details and the closing user's id
 * into a list of notices. Each notice carries one of the role literals below, which Subject
 * appends to the subject line.
 */
namespace Syrilio.Interventi;

/// <summary>
/// The close-out e-mail, as pure decisions: who gets it and what it says. Roles are Italian literals.
/// </summary>
public static class InterventoCloseNotice {
    public const string Responsabile = "Responsabile";
    public const string Esecutore = "Esecutore";

    public static List<Notice> Plan(InterventoCloseDetails d, int closerUserId) {
        var notices = new List<Notice>();
        // The closer is never notified. A responsible user id that is not positive, or that equals
        // closerUserId, adds nothing.
        if (d.NotifyResponsible && d.ResponsabileUserId is > 0 and var resp && resp != closerUserId) {
            notices.Add(new Message(resp, Responsabile));
        }
        if (d.NotifyExecutor) {
            // An executor with a positive user id gets an internal message unless they are the
            // closer. Only when no such id exists does a non-blank address receive an external
            // e-mail, trimmed.
            if (d.ExecutorUserId is > 0 and var ex) {
                if (ex != closerUserId) notices.Add(new Message(ex, Esecutore));
            } else if (!string.IsNullOrWhiteSpace(d.ExecutorEmail)) {
                notices.Add(new ExtraEmail(d.ExecutorEmail.Trim(), Esecutore));
            }
        }
        return notices;
    }

    public static string Subject(string role) => "Notifica chiusura intervento straordinario: " + role;

    /// <summary>
    /// Invariant culture keeps the date as dd/MM/yyyy. A null closing date leaves that line empty
    /// after "Chiusa il: ".
    /// </summary>
    public static string Body(InterventoCloseDetails d) =>
        $"E' stato chiuso il seguente intervento -  Nr. {d.InterventoId.ToString(System.Globalization.CultureInfo.InvariantCulture)} su {d.Cespite}\r\n" +
        $"Priorità: {d.Priorita}\r\nTitolo: {d.Titolo}\r\nDescrizione: {d.Descrizione}\r\n" +
        $"Chiusa il: {d.DataChiusura?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)}\r\n" +
        $"DA: {d.ChiusoDa}\r\nNote di chiusura: {d.NoteChiusura}";

    public abstract record Notice(string Role);
    /// <summary>An instant message to an internal user.</summary>
    public sealed record Message(int UserId, string Role) : Notice(Role);
    /// <summary>An e-mail to an address outside the organisation.</summary>
    public sealed record ExtraEmail(string Address, string Role) : Notice(Role);
}
