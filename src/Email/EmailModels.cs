/*
 * Two name-and-address pairs: one field is called Email, the other Address.
 */
namespace Syrilio.Email;

public sealed record EmailAddressInput(string Name, string Email);
public sealed record EmailAddress(string Name, string Address);
