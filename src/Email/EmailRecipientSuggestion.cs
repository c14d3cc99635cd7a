/*
 * Records carrying recipient suggestions and company, user and email placeholder values.
 */
using Syrilio.Auth;

namespace Syrilio.Email;

public sealed record EmailRecipientSuggestion(string Name, string Email, string Source, string Detail);
public sealed record EmailPlaceholders(string Company, string User, string Email);
