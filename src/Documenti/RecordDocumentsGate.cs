using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.AltreAnagrafiche;
using Syrilio.Interventi;
using Syrilio.Privilegi;
using Syrilio.Progetti;

namespace Syrilio.Documenti;

/// <summary>
/// Device di gating della famiglia documenti generica: UN solo punto che sa
/// qual è lo schermo del record (progetto/asset/record ordinario/intervento) e
/// quale guard-gate ne regge la UI — verifica DOPO aver risolto il record.
/// </summary>
public class RecordDocumentsGate
{
    private readonly CurrentUser _current;
    /// <summary>
    /// The open gate takes the origin code and the record id, because several ordinary families
    /// share one gate.
    /// </summary>
    private readonly Action<int, int> _recordOpen;
    private readonly Action<int> _progettoOpen;
    private readonly Action<int> _assetOpen;
    /// <summary>
    /// Maps an intervention id to its asset id, or null when none is found. Read access to an
    /// intervention is checked on that asset.
    /// </summary>
    private readonly Func<int, int?> _cespiteOf;
    private readonly Action<int> _progettoEdit;
    private readonly Action<int> _assetEdit;
    private readonly Action<int> _interventoEdit;

    public RecordDocumentsGate(CurrentUser current, RecordOpenGate open,
        ProgettiAccess progetti, AltreAnagraficheAccess assets,
        InterventiRepository interventi, ProgettiEditGate progettiEdit)
        : this(current, open.EnsureCanOpen, progetti.EnsureCanOpen,
               id => assets.EnsureCanOpen(id),
               interventi.CespiteId,
               id => progettiEdit.EnsureCanEdit(id),
               id => assets.EnsureCanEdit(id),
               id => InterventoClosedEdit.Ensure(interventi, assets, current, id, true))
    { }

    /// <summary>Costruttore per i test: i guard-gate come delegati.</summary>
    internal RecordDocumentsGate(CurrentUser current, Action<int, int> recordOpen,
        Action<int> progettoOpen, Action<int> assetOpen, Func<int, int?> cespiteOf,
        Action<int>? progettoEdit = null, Action<int>? assetEdit = null,
        Action<int>? interventoEdit = null)
    {
        _current = current;
        _recordOpen = recordOpen;
        _progettoOpen = progettoOpen;
        _assetOpen = assetOpen;
        _cespiteOf = cespiteOf;
        // Edit gates left unset by tests throw when reached, so a missing delegate fails loudly
        // instead of granting access.
        _progettoEdit = progettoEdit ?? (_ => throw new InvalidOperationException("No progetti edit gate"));
        _assetEdit = assetEdit ?? (_ => throw new InvalidOperationException("No asset edit gate"));
        _interventoEdit = interventoEdit ?? (_ => throw new InvalidOperationException("No intervento edit gate"));
    }

    /// <summary>Apertura + privilegio di scrittura sull'applicazione d'ordine
    /// della famiglia del record + edit-gate (stato ev.).
    /// Famiglia sconosciuta → 422.</summary>
    public virtual DocumentiModuleConfig RequireWrite(string moduleKey, int recordId)
    {
        // A null key is treated as empty and fails the lookup, so unknown or missing modules
        // always produce a validation error.
        if (!DocumentiModules.ByKey.TryGetValue(moduleKey ?? "", out var m))
            throw ApiException.Validation("modulo", "Modulo documenti non valido");
        var p = _current.PrivsForKordApp(m.Origine);
        // Execute on the family's app is always required first, before any family-specific check.
        CurrentUser.Require(p, Perm.Execute);
        switch (m.Origine)
        {
            case 38: // progetti
                // Projects and assets return as soon as their edit gate passes. For these two
                // families, Update on the app is never checked.
                _progettoEdit(recordId);
                return m;
            case 22: // asset
                _assetEdit(recordId);
                return m;
        }
        // All remaining families need Update on the app before their own open or edit gate runs.
        // An origin matching no case below gets only these privilege checks.
        CurrentUser.Require(p, Perm.Update);
        switch (m.Origine)
        {
            case 5:
            case 7:
            case 14:
                _recordOpen(m.Origine, recordId);
                break;
            case 23: // interventi
                _interventoEdit(recordId);
                break;
        }
        return m;
    }

    /// <summary>Variante per il residuo: origine arbitraria del bootstrap.</summary>
    public virtual DocumentiModuleConfig RequireWrite(int kord, int recordId)
        => RequireWrite(DocumentiModules.ByKey.FirstOrDefault(
            m => m.Value.Origine == kord).Key ?? "", recordId);

    /// <summary>Apertura del record sulla famiglia del documento: il login
    /// DOPO basta per vedere/scaricare gli allegati (precondizione di
    /// RegolaMembri/txstatus), i guard-gate tracciano le UI.</summary>
    public virtual DocumentiModuleConfig RequireRead(string moduleKey, int recordId)
    {
        if (!DocumentiModules.ByKey.TryGetValue(moduleKey ?? "", out var m))
            throw ApiException.Validation("modulo", "Modulo documenti non valido");
        // Read access needs only Execute; the family's open gate then decides whether the specific
        // record is reachable.
        CurrentUser.Require(_current.PrivsForKordApp(m.Origine), Perm.Execute);
        switch (m.Origine)
        {
            case 5:
            case 7:
            case 14:
                _recordOpen(m.Origine, recordId);
                break;
            case 38: // progetti
                _progettoOpen(recordId);
                break;
            case 22: // asset
                _assetOpen(recordId);
                break;
            case 23: // interventi
                // An intervention with no asset is reported as not found before any asset gate
                // runs.
                _assetOpen(_cespiteOf(recordId) ?? throw ApiException.NotFound("Intervento non trovato"));
                break;
        }
        return m;
    }
}
