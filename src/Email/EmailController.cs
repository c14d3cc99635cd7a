/*
 * Records that carry the sender identity, signature and placeholders, and recipient addresses both
 * as input and as returned.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Dapper;

namespace Syrilio.Email;

public sealed record EmailIdentity(string UserName,string SignatureHtml,EmailPlaceholders Placeholders);
public sealed record EmailAddressInput(string Name,string Email); public sealed record EmailAddress(string Name,string Address);
