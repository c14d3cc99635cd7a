namespace Syrilio.Email;

/// <summary>Whether the user may send e-mail from the given application (GET api/email/access).</summary>
public sealed record EmailAccess(bool CanEmail);
