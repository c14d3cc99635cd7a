using Syrilio.Common;

namespace Syrilio.Progetti;

public sealed record ProgettoTipoFlags(bool Cliente, bool Articolo, bool VisFasi);

/// <summary>Domain rules for the progetto header.
/// Uses the *effective* tipo-progetto flags (form override or type defaults).</summary>
public static class ProgettoHeaderRules
{
    public const string ConfirmCloseCode = "CONFIRM_CLOSE";

    /// <summary>
    /// Fills the planned start from the planned end only when the start is missing. A start that is
    /// already set is never changed.
    /// </summary>
    public static ProgettoHeaderForm ApplyDataInizioPrevAutoFix(ProgettoHeaderForm f)
    {
        if (f.DataInizioPrev == null && f.DataFinePrev != null)
            return f with { DataInizioPrev = f.DataFinePrev };
        return f;
    }

    /// <summary>Throws ApiException.ValidationMany of {field,message}.</summary>
    public static void Validate(ProgettoHeaderForm f, ProgettoTipoFlags? tipo)
    {
        // Collects every failing field before throwing, so one response reports all missing values
        // at once.
        var errs = new List<(string field, string message)>();
        if (string.IsNullOrEmpty(f.Descr)) errs.Add(("descr", "La descrizione del progetto non è stata indicata"));
        if (f.IdResponsabile is null or <= 0) errs.Add(("idResponsabile", "Il responsabile del progetto non è stato indicato"));
        if (f.IdTipoPriorita is null or 0) errs.Add(("idTipoPriorita", "La priorità del progetto non è stata indicata"));
        if (f.IdTipoProgetto is null or <= 0) errs.Add(("idTipoProgetto", "Il tipo di progetto non è stato indicato"));
        // With no tipo flags, neither the cliente nor the articolo is required.
        if (tipo?.Cliente == true && (f.IdConto is null or <= 0)) errs.Add(("idConto", "Il cliente non è stato indicato"));
        if (tipo?.Articolo == true && (f.IdArticolo is null or <= 0)) errs.Add(("idArticolo", "L'articolo non è stato indicato"));
        if (f.DataInizio == null) errs.Add(("dataInizio", "La data di inizio effettiva del progetto non è stata indicata"));
        // Checked only when both dates are set. An end on the same day as the start passes.
        if (f.DataInizio is { } i && f.DataFine is { } fi && fi < i)
            errs.Add(("dataFine", "La data di fine effettiva del progetto è minore di quella di inizio effettiva"));
        if (errs.Count > 0) throw ApiException.ValidationMany(errs);
    }

    /// <summary>Throws 409 CONFIRM_CLOSE (message "Il progetto ha delle fasi aperte. Desideri chiuderlo comunque?")
    /// when closing (dataFine set where it was null before) while open fasi exist and not confirmed.</summary>
    public static void CheckClose(ProgettoHeaderForm f, DateTime? priorDataFine, bool openFasiExist)
    {
        // Asks only on the move from open to closed. Re-saving a project that is already closed,
        // or a save with ConfirmClose set, never throws.
        if (f.DataFine != null && priorDataFine == null && openFasiExist && !f.ConfirmClose)
            throw new ApiException(System.Net.HttpStatusCode.Conflict, ConfirmCloseCode,
                "Il progetto ha delle fasi aperte. Desideri chiuderlo comunque?");
    }
}
