/*
 * Checks project interface forms before save and decides whether interfaces may be deleted, all
 * without storage access. Normalize drops the keys the interface type does not use. Collect
 * gathers every field error as field/message pairs, and Validate throws them together as one
 * ApiException. DeleteBlockMessage and CheckDelete do the same for deletion candidates that fasi
 * still reference.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

// Validation for saving and deleting project interfaces.
// Pure functions — unit-testable without the database.

public sealed record ProgettoInterfacciaForm(
    int? IdTipoInterf, int? IdFunzione, int? IdDipendente, int? IdConto, int? IdContatto,
    string? DescrInterf, decimal CostoPrevisto, bool NotificheDocumenti, bool Admin);

public static class ProgettoInterfacceRules
{
    private const string MsgSenzaPersonale = "Un'interfaccia di tipo: {0}: è senza il personale.";
    private const string MsgSenzaFunzione = "Un'interfaccia di tipo: {0}: è senza la funzione.";
    private const string MsgSenzaCliFor = "Un'interfaccia di tipo: {0}: è senza il cliente / fornitore.";
    private const string MsgDipendenteDoppio = "Il personale che si sta cercando di inserire è già presente nelle interfacce";

    public const int DescrInterfMaxLen = 255;

    public const string MsgTipoNonValido = "Il tipo di interfaccia non è valido";

    /// <summary>Description composed from funzione + dipendente + contatto + ragione sociale.</summary>
    public static string ComposeDescr(string funzione, string dipendente, string contatto, string ragioneSociale)
        => ((funzione + " " + dipendente).Trim() + " " + (contatto + " " + ragioneSociale).Trim()).Trim();

    /// <summary>Clears the FKs the interface type does not use.</summary>
    public static ProgettoInterfacciaForm Normalize(ProgettoInterfacciaForm f, InterfTipoFlags tipo)
    {
        if (!tipo.Dipendente) f = f with { IdDipendente = null };
        if (!tipo.Funzione) f = f with { IdFunzione = null };
        // The contact survives only when the type uses neither dipendente nor funzione and does
        // use cliente or fornitore. Example: a cliente-only type keeps IdContatto, while a type
        // with both Dipendente and Cliente clears it.
        if (tipo.Dipendente || tipo.Funzione || (!tipo.Cliente && !tipo.Fornitore)) f = f with { IdContatto = null };
        return f;
    }

    /// <summary>
    /// Create/Update validation in one pass; every failure is reported, so the UI can show
    /// all errors at once.
    /// </summary>
    public static void Validate(ProgettoInterfacciaForm f, InterfTipoFlags tipo, IReadOnlyCollection<int> altriDipendenti)
    {
        var failures = Collect(f, tipo, altriDipendenti);
        // One throw carries every failure, so an empty list means the form passed.
        if (failures.Count > 0) throw ApiException.ValidationMany(failures);
    }

    public static List<(string Field, string Message)> Collect(
        ProgettoInterfacciaForm f, InterfTipoFlags tipo, IReadOnlyCollection<int> altriDipendenti)
    {
        var failures = new List<(string, string)>();

        // An id of 0 counts as missing, the same as null. A null type description formats as an
        // empty string.
        if (tipo.Dipendente && (f.IdDipendente is null or 0))
            failures.Add(("idDipendente", string.Format(MsgSenzaPersonale, tipo.Descr ?? "")));
        if (tipo.Funzione && (f.IdFunzione is null or 0))
            failures.Add(("idFunzione", string.Format(MsgSenzaFunzione, tipo.Descr ?? "")));
        if ((tipo.Cliente || tipo.Fornitore) && (f.IdConto is null or 0))
            failures.Add(("idConto", string.Format(MsgSenzaCliFor, tipo.Descr ?? "")));

        // This check runs whatever the type flags say, so idDipendente can collect two entries.
        // Example: IdDipendente 7 with altriDipendenti {3, 7} adds the duplicate message.
        if (f.IdDipendente is { } iddip && iddip != 0 && altriDipendenti.Count > 0 && altriDipendenti.Contains(iddip))
            failures.Add(("idDipendente", MsgDipendenteDoppio));

        // A null description passes. Only lengths above 255 fail, so 256 characters is the first
        // rejected length.
        if (f.DescrInterf is not null && f.DescrInterf.Length > DescrInterfMaxLen)
            failures.Add(("descrInterf", $"Massimo {DescrInterfMaxLen} caratteri"));

        return failures;
    }

    /// <summary>
    /// An interface used in fasi or that is the responsabile dipendente of a fase can't be deleted.
    /// </summary>
    private const string MsgNonEliminabili = "Non è possibile procedure con l'eliminazione in quanto i record sono collegati nella tab fasi (dettagli: {0})";

    public static string? DeleteBlockMessage(IReadOnlyList<InterfDeleteCandidate> candidates)
    {
        // Example: candidates "A" (UsedInFasi) and "B" (DipendenteRespOfFase) both block, and the
        // message lists "A, B". With no blocked candidates the result is null.
        var blocked = candidates.Where(c => c.Blocked).Select(c => c.Descr).ToList();
        return blocked.Count > 0 ? string.Format(MsgNonEliminabili, string.Join(", ", blocked)) : null;
    }

    public static void CheckDelete(IReadOnlyList<InterfDeleteCandidate> candidates)
    {
        var msg = DeleteBlockMessage(candidates);
        // Any blocked candidate rejects the whole delete, and the error is reported under the
        // field "interfacce".
        if (msg is not null) throw ApiException.Validation("interfacce", msg);
    }
}

/// <summary>One deletion candidate, with whether it's referenced elsewhere.</summary>
public sealed record InterfDeleteCandidate(int IdInterf, string Descr, bool UsedInFasi, bool DipendenteRespOfFase)
{
    /// <summary>
    /// Either reference alone is enough to block deletion.
    /// </summary>
    public bool Blocked => UsedInFasi || DipendenteRespOfFase;
}
