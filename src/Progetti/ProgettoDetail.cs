namespace Syrilio.Progetti;

using System.Collections.Generic;
using Syrilio.Common;
using Syrilio.Privilegi;

/// <summary>
/// Dettaglio di un progetto letto dalla SELECT progetto, con i flag di gating CanEdit/CanDelete/CanViewRicavi.
/// </summary>
/// <param name="DataInizioPrev">Data in formato ISO.</param>
/// <param name="NoteTxt">NOTE_TXT.</param>
/// <param name="NoteBodyHtml">NOTE_HTML unwrappato (body della stringa &lt;html&gt;body&lt;/html&gt;), null se vuoto.</param>
/// <param name="SnapshotHash">Hash dei campi modificabili, per il drift check al salvataggio.</param>
/// <param name="CanEdit">CanEdit_ = updatePriv ∧ (isResp ∨ Pers1 ∨ (interfaccia ∧ (isInterfaceAdmin ∨ Pers5))).</param>
/// <param name="CanDelete">CanDelete_ = deletePriv ∧ (Pers1 ∨ Pers2 ∨ (Pers3 ∧ isResp)).</param>
/// <param name="CanViewRicavi">Visibilita' tab ricavi.</param>
public sealed record ProgettoDetail(
    int Id,
    string Cod,
    string Descr,
    string? DescrPriorita,
    string? DescrResponsabile,
    string? DescrTipoProgetto,
    bool ShowCliente,
    string? DescrCliente,
    bool ShowArticolo,
    string? DescrArticolo,
    string? DataInizioPrev,
    string? DataFinePrev,
    string? DataInizio,
    string? DataFine,
    string? DescrCartella,
    string? CartellaEsterna,
    bool ProgettoTipo,
    string? NoteTxt,
    string? NoteBodyHtml,
    bool VisRequisiti,
    bool VisInterfacce,
    bool VisFasi,
    bool VisEventi,
    bool VisDocumenti,
    bool VisAttivita,
    bool VisCosti,
    string SnapshotHash,
    int IdResponsabile,
    int? IdTipoProgetto,
    int? IdTipoPriorita,
    int? IdConto,
    int? IdArticolo,
    bool CanEdit,
    bool CanDelete,
    bool CanViewRicavi)
{
    /// <summary>
    /// These init-only flags are not part of the positional record, so "with" expressions copy them
    /// unchanged unless set explicitly.
    /// </summary>
    public bool ShowCollegamenti { get; init; }
    public bool ShowCustomData { get; init; }
    public bool ShowReferences { get; init; }
    /// <summary>
    /// Never set by FromRow; stays false unless the caller assigns it.
    /// </summary>
    public bool CanPrintGantt { get; init; }
    /// <summary>
    /// Never set by FromRow; the caller assigns it, typically from ComputeCanDuplicate.
    /// </summary>
    public bool CanDuplicate { get; init; }
    public int? IdCartellaDoc { get; init; }

    /// <summary>
    /// Mappa la riga della SELECT progetto nel DTO.
    /// CanEdit/CanDelete/CanViewRicavi restano false: lo chiamante li imposta via "with".
    /// </summary>
    /// <remarks>
    /// Le date passano per IsoDateTime; di NOTE_HTML si estrae solo il body.
    /// </remarks>
    public static ProgettoDetail FromRow(IDictionary<string, object?> r)
    {
        // Id and IdResponsabile go through IntOr while the other ids use Integer, which yields
        // nullable ints; only these two are non-nullable in the record.
        int id = Cols.IntOr(r, "ID_PROGETTO");
        string cod = Cols.Str(r, "COD_PROGETTO");
        string descr = Cols.Str(r, "DESCR_PROGETTO");
        string? descrPriorita = Cols.Str(r, "DESCR_PRIORITA");
        string? descrResponsabile = Cols.Str(r, "DESCR_RESPONSABILE");
        string? descrTipoProgetto = Cols.Str(r, "DESCR_TIPO_PROGETTO");
        bool showCliente = Cols.IsY(r, "CLIENTE");
        string? descrCliente = Cols.Str(r, "DESCR_CLIENTE");
        bool showArticolo = Cols.IsY(r, "ARTICOLO");
        string? descrArticolo = Cols.Str(r, "DESCR_ARTICOLO");
        // TryGetValue passes null when the column is absent, so a row lacking a date column yields
        // whatever IsoDateTime.FromDbValue returns for null rather than a dictionary lookup
        // failure.
        string? dataInizioPrev = IsoDateTime.FromDbValue(r.TryGetValue("DATA_INIZIO_PREV", out object? dip) ? dip : null);
        string? dataFinePrev = IsoDateTime.FromDbValue(r.TryGetValue("DATA_FINE_PREV", out object? dfp) ? dfp : null);
        string? dataInizio = IsoDateTime.FromDbValue(r.TryGetValue("DATA_INIZIO", out object? di) ? di : null);
        string? dataFine = IsoDateTime.FromDbValue(r.TryGetValue("DATA_FINE", out object? df) ? df : null);
        string? descrCartella = Cols.Str(r, "DESCR_CARTELLA");
        string? cartellaEsterna = Cols.Str(r, "CARTELLA_ESTERNA");
        // Local name differs from the column; it fills the ProgettoTipo parameter.
        bool projectTipo = Cols.IsY(r, "PROGETTO_TIPO");
        string? noteTxt = Cols.Str(r, "NOTE_TXT");
        string? noteBody = NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML"));
        // Empty or missing NOTE_HTML bodies become null here, so callers test only for null, never
        // for an empty string.
        return new ProgettoDetail(id, cod, descr, descrPriorita, descrResponsabile, descrTipoProgetto, showCliente, descrCliente,
            showArticolo, descrArticolo, dataInizioPrev, dataFinePrev, dataInizio, dataFine, descrCartella, cartellaEsterna, projectTipo, noteTxt,
            noteBody is { Length: > 0 } ? noteBody : null,
            Cols.IsY(r, "VIS_REQUISITI"), Cols.IsY(r, "VIS_INTERFACCE"), Cols.IsY(r, "VIS_FASI"),
            Cols.IsY(r, "VIS_EVENTI"), Cols.IsY(r, "VIS_DOCUMENTI"), Cols.IsY(r, "VIS_ATTIVITA"),
            Cols.IsY(r, "VIS_COSTI"), ProgettoSnapshot.Hash(ProgettoSnapshot.EditableSnapshotOf(r)),
            Cols.IntOr(r, "ID_RESPONSABILE"), Cols.Integer(r, "ID_TIPO_PROGETTO"), Cols.Integer(r, "ID_TIPO_PRIORITA"),
            Cols.Integer(r, "ID_CONTO"), Cols.Integer(r, "ID_ARTICOLO"), false, false, false)
        {
            // The extra flags are set by the object initializer because they sit outside the
            // positional constructor; omitting one leaves it false (or null for IdCartellaDoc).
            ShowCollegamenti = Cols.IsY(r, "SHOW_COLLEGAMENTI"),
            ShowCustomData = Cols.IsY(r, "SHOW_CUSTOMDATA"),
            ShowReferences = Cols.IsY(r, "SHOW_REFERENCES"),
            IdCartellaDoc = Cols.Integer(r, "ID_CARTELLA_DOC")
        };
    }

    /// <summary>CanEdit_ = updatePriv ∧ (isResp ∨ Pers1 ∨ (interfaccia ∧ (isInterfaceAdmin ∨ Pers5))).</summary>
    public static bool ComputeCanEdit(bool updatePriv, bool isResp, PersFlags pers, bool isInterfaccia, bool isInterfaceAdmin)
        => updatePriv && (isResp || pers.Pers1 || (isInterfaccia && (isInterfaceAdmin || pers.Pers5)));

    /// <summary>CanDelete_ = deletePriv ∧ (Pers1 ∨ Pers2 ∨ (Pers3 ∧ isResp)).</summary>
    public static bool ComputeCanDelete(bool deletePriv, bool isResp, PersFlags pers) => deletePriv && (pers.Pers1 || pers.Pers2 || (pers.Pers3 && isResp));

    /// <summary>InsertDuplPrivilege: InsertPrivilegio ∧ (Pers1 ∨ Pers2 ∨ (Pers3 ∧ resp)).</summary>
    public static bool ComputeCanDuplicate(bool insertPriv, bool isResp, PersFlags pers) => insertPriv && (pers.Pers1 || pers.Pers2 || (pers.Pers3 && isResp));
}
