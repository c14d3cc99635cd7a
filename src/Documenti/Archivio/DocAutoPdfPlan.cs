
namespace Syrilio.Documenti.Archivio;

public static class DocAutoPdfPlan
{
    /// <summary>
    /// Decide in base alle flag se la copia PDF va generata PRIMA dell'approvazione
    /// oppure DOPO la sostituzione automatica.
    /// </summary>
    public static DocAutoPdfMoment Decide(
        DocAutoPdfSource src,
        bool requireAlsoApprove,
        bool pdfConvertible,
        bool canSubstitute)
    {
        // No main file, PDF creation off or a non-convertible format all mean no copy. A null
        // source is also treated as "none" instead of throwing.
        if (src is null || !src.CreazionePdf || src.MainFileId <= 0 || !pdfConvertible)
            return DocAutoPdfMoment.None;

        // When approval is also required, the PDF is skipped unless verification and approval are
        // combined and the user may approve.
        if (requireAlsoApprove && (!src.VerificaEApprova || !src.CanApprova))
            return DocAutoPdfMoment.None;

        // Substitution wins only when the source allows it and the caller can perform it.
        // Otherwise the PDF is made before approval.
        return (src.AutoSubstitute && canSubstitute)
            ? DocAutoPdfMoment.AfterSubstitution
            : DocAutoPdfMoment.BeforeApproval;
    }
}
