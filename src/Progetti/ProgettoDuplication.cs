namespace Syrilio.Progetti;

/// Piano di duplicazione di un progetto: header + dettagli tradotti per
/// il nuovo progetto. Logica pura (nessun I/O): dato il sorgente e un
/// generatore di ID, produce tutte le righe da inserire.
public sealed record ProgettoDuplicationPlan(
    DupNewHeader Header,
    IReadOnlyList<DupNewRequisito> Requisiti,
    IReadOnlyList<DupNewInterfaccia> Interfacce,
    IReadOnlyList<DupNewFase> Fasi,
    IReadOnlyList<DupNewInterfFase> InterfacceFasi,
    IReadOnlyList<DupNewRiesame> Riesami)
{
    public const string CopiaDi = "Copia di";

    /// True se il progetto sorgente ha fasi in stato Open.
    public static bool CopyHasOpenFasi(ProgettoDupSource src)
        => src.Fasi.Any(f => f.StatoFase is "O" or "Open");

    /// Costruisce il piano:
    /// fasi con IdResponsabile vuoto se clearResponsabileFase;
    /// il Riesame delle fasi duplicate diventa 'A' se era 'C';
    /// le interfacce-fasi e i riesami che referenziano elementi non
    /// duplicati sono scartati.
    public static ProgettoDuplicationPlan Build(
        ProgettoDupSource src,
        bool clearResponsabileFase,
        int idResponsabile,
        DateTime dataInizio,
        Func<string, int> nextId)
    {
        var h = src.Header;
        // For example, Cod "A12" and Descr "Pompa" become "(A12)" and "(Copia di Pompa)". DataInizio
        // keeps only the date part of dataInizio.
        var header = new DupNewHeader(
            IdProgetto: nextId("PRGN_ID_PROGETTO"),
            IdProgettoPadre: h.IdProgettoPadre,
            IdTipoProgetto: h.IdTipoProgetto,
            IdTipoPriorita: h.IdTipoPriorita,
            IdConto: h.IdConto,
            IdArticolo: h.IdArticolo,
            Cod: "(" + h.Cod + ")",
            Descr: "(" + CopiaDi + ' ' + h.Descr + ")",
            IdCartellaDoc: h.IdCartellaDoc,
            CartellaEsterna: h.CartellaEsterna,
            Note: h.Note,
            NoteTxt: h.NoteTxt,
            NoteHtml: h.NoteHtml,
            IdResponsabile: idResponsabile,
            DataInizio: dataInizio.Date);

        // nextId is called in this order: header, requirements, interfaces, phases, review rows.
        var requisiti = src.Requisiti
            .Select(r => new DupNewRequisito(nextId("PRGN_ID_REQUISITO"), r)).ToList();

        var interfacce = src.Interfacce
            .Select(i => new DupNewInterfaccia(nextId("PRGN_ID_INTERF"), i)).ToList();
        // Duplicate IdInterf values in the source throw here.
        var interfMap = interfacce.ToDictionary(i => i.Source.IdInterf, i => i.IdInterf);

        // ToList makes nextId run once per phase. A lazy sequence would draw fresh ids on each
        // enumeration, and the map would disagree with the plan.
        var fasi = src.Fasi.Select(f => new DupNewFase(
            IdFase: nextId("PRGN_ID_FASE"),
            IdFasePadre: f.IdFasePadre,
            IdResponsabile: clearResponsabileFase ? null : f.IdResponsabile,
            Riesame: f.Riesame == "C" ? "A" : f.Riesame,
            Source: f)).ToList();
        // Parents are remapped only after every phase has its new id, so a child listed before its
        // parent still resolves. A parent id not among the source phases is kept unchanged.
        // Duplicate source phase ids make ToDictionary throw.
        var fasiMap = fasi.ToDictionary(f => f.Source.IdFase, f => f.IdFase);

        // rimappa l'albero: il padre sorgente → id della fase duplicata
        fasi = fasi.Select(f => f.IdFasePadre is int p && fasiMap.TryGetValue(p, out var np)
            ? f with { IdFasePadre = np }
            : f).ToList();

        // Links take no new id. A link whose phase or interface was not copied is dropped, so the
        // lookups below cannot fail.
        var interfFasi = src.InterfacceFasi
            .Where(l => fasiMap.ContainsKey(l.IdFase) && interfMap.ContainsKey(l.IdInterf))
            .Select(l => new DupNewInterfFase(
                fasiMap[l.IdFase], interfMap[l.IdInterf], l.Sequenza, l.Note, l.OrePreviste))
            .ToList();

        // Review rows whose phase is not among the source phases are skipped.
        var riesami = src.Riesami
            .Where(r => fasiMap.ContainsKey(r.IdFase))
            .Select(r => new DupNewRiesame(
                nextId("PRGN_ID_RIGA_RIESAME"), fasiMap[r.IdFase],
                r.NroRiga, r.Riferimenti, r.DescrDomanda))
            .ToList();

        return new ProgettoDuplicationPlan(header, requisiti, interfacce, fasi, interfFasi, riesami);
    }
}

public sealed record DupNewFase(int IdFase, int? IdFasePadre, int? IdResponsabile, string Riesame, DupSourceFase Source);
public sealed record DupNewInterfFase(int IdFase, int IdInterf, int? Sequenza, string Note, decimal? OrePreviste);
public sealed record DupNewRiesame(int IdRigaRiesame, int IdFase, int? NroRiga, string Riferimenti, string DescrDomanda);
