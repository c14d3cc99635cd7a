/*
 * Issues and checks one-hour upload tokens with ASP.NET Core Data Protection, tying each token to
 * an info string and an event id. Create protects the fixed payload "upload" under a purpose chain
 * built from both values. RequireValid rebuilds the same protector and accepts only a token that
 * unprotects to that payload.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Syrilio.Common;

namespace Syrilio.Evento;

public sealed class WizardUploadGrant
{
    private readonly IDataProtectionProvider _provider;

    public WizardUploadGrant(IDataProtectionProvider provider)
    {
        _provider = provider;
    }

    private ITimeLimitedDataProtector Protector(string info, int idEvento)
    {
        // Info is trimmed and upper-cased, so " abc" and "ABC" share a protector, while a token
        // made for event 5 fails to unprotect under event 6.
        return _provider.CreateProtector("Syrilio.WizardUpload.v1", info.Trim().ToUpperInvariant(), idEvento
            .ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToTimeLimitedDataProtector();
    }

    public string Create(string info, int idEvento)
    {
        return Protector(info, idEvento).Protect("upload", TimeSpan.FromHours(1));
    }

    public void RequireValid(string info, int idEvento, string? token)
    {
        // Blank info, an id of 0 or less, or a blank token skips straight to the not-found error.
        if (!string.IsNullOrWhiteSpace(info) && idEvento > 0 && !string.IsNullOrWhiteSpace(token))
        {
            try
            {
                if (Protector(info, idEvento).Unprotect(token) == "upload")
                {
                    return;
                }
            }
            catch (CryptographicException)
            {
            }
        }
        // Expired, tampered or mismatched tokens raise CryptographicException, which ends up here
        // as not found.
        throw ApiException.NotFound("Autorizzazione al caricamento non valida o scaduta.");
    }
}
