/*
 * Runs the SQL reads and writes behind structural operations on a project's phases in PRG_FASI and
 * the tables that hang off them. These operations are: keeping a typeless root phase, adding the
 * project manager as an interface, building baseline tokens, loading the tree, inserting and
 * checking review rows (riesami), renumbering, reparenting, guarded deletion and duplication.
 * Apart from OpenConnection, every method runs on the connection and transaction the caller passes
 * in. So the caller opens the connection, starts the transaction, calls these methods in its own
 * order, and then commits or rolls back. The UPDLOCK reads only protect anything while that
 * transaction stays open. Inserts get their ids from sequences inside the same transaction.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

/// <summary>
/// Query e comandi SQL delle operazioni strutturali su fasi: il service orchestra,
/// il repository esegue. Le sequence passano per <see cref="Sequences.NextId"/> nella
/// transazione del service.
/// </summary>
public class FasiStructuralOpsRepository
{
    /// <summary>
    /// Connection factory; each OpenConnection call asks it for a new connection.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public FasiStructuralOpsRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Connessione aperta.</summary>
    public virtual IDbConnection OpenConnection()
    {
        // The returned connection is opened but never disposed here, so the caller owns it and
        // must close it.
        IDbConnection conn = _db.Create();
        conn.Open();
        return conn;
    }

    /// <summary>Id progressivo della sequence, dentro la transazione del service.</summary>
    public virtual int NextId(IDbConnection conn, IDbTransaction tx, string sequence)
        => Sequences.NextId(conn, tx, sequence);

    /// <summary>
    /// La fase radice di tipo null del progetto; se assente la crea, mai piu di una.
    /// UPDLOCK/HOLDLOCK: seriali concorrenti vedono la riga del vincitore.
    /// </summary>
    public virtual int EnsureDefaultFase(IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        // ExecuteScalar<int?> gives null when there is no row. If several typeless rows exist,
        // ORDER BY ID_FASE returns the lowest id. The range lock is held until the caller's
        // transaction ends, so a concurrent caller blocks here instead of inserting a second root.
        int? id = conn.ExecuteScalar<int?>(@"
            SELECT TOP 1 ID_FASE FROM PRG_FASI WITH (UPDLOCK, HOLDLOCK)
            WHERE ID_PROGETTO = @idProgetto AND ID_TIPO_FASE IS NULL
            ORDER BY ID_FASE", new { idProgetto }, tx);
        // An existing root is returned unchanged; no sequence value is used up.
        if (id.HasValue) { return id.Value; }
        // Calls Sequences.NextId directly rather than the virtual NextId, so a subclass override
        // of NextId does not affect root ids.
        int idPrg = Sequences.NextId(conn, tx, "PRGN_ID_FASE");
        // The root differs from a typed phase created by InsertFase: it has SEQUENZA 0 instead of
        // 1, VISUALIZZA_GANTT 'N' instead of 'Y', and COD_FASE 'Progetto' instead of empty. Parent
        // and type are both NULL, and that NULL type is what later queries use to tell it apart.
        conn.Execute(@"
            INSERT INTO PRG_FASI
              (ID_FASE, ID_FASE_PADRE, ID_TIPO_FASE, ID_PROGETTO, ID_RESPONSABILE, SEQUENZA,
               VISUALIZZA_GANTT, SOSPESA, RIESAME, DATA_INIZIO_PREV, DATA_FINE_PREV, DATA_INIZIO,
               DATA_FINE, PERC_AVANZAMENTO, DESCR_FASE, ORE_LAVORO_PREV, COSTO_ORARIO, ALTRI_COSTI,
               COD_FASE, LIVELLO, NOTIFICA, AVANZAMENTO_MANUALE, RICAVI_PREVISTI)
            VALUES
              (@idFase, NULL, NULL, @idProgetto, NULL, 0,
               'N', 'N', 'N', NULL, NULL, NULL,
               NULL, 0, N'', 0, 0, 0,
               'Progetto', 0, 'N', 'Y', 0)", new { idFase = idPrg, idProgetto }, tx);
        // Returns the new id so the caller can attach phases under the root in the same
        // transaction.
        return idPrg;
    }

    /// <summary>Il dipendente del responsabile del progetto; Found false: progetto assente.</summary>
    public virtual (bool Found, int? IdDipendente) ProjectResponsabileDipendente(
        IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        // The LEFT OUTER JOIN keeps the project row even when its manager has no employee mapping.
        // That yields (true, null), while a missing project yields no row and (false, null). No
        // ORDER BY is used, so if the view gives several rows for one user, which one comes first
        // is undefined.
        IEnumerable<dynamic> r = conn.Query(@"
            SELECT VUD.ID_DIPENDENTE
            FROM PRG_PROGETTI PP
              LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
            WHERE PP.ID_PROGETTO = @idProgetto", new { idProgetto }, tx);
        // Materialised so the row count can be checked and the first row indexed.
        List<dynamic> rows = [.. r];
        if (rows.Count == 0)
        {
            return (false, null);                       // progetto assente: non scrive
        }
        // Dapper's dynamic rows implement IDictionary<string, object>, which is what allows this
        // cast before AsDict and the typed Cols read.
        return (true, Cols.Integer(DapperExtensions.AsDict((IDictionary<string, object?>)rows[0]), "ID_DIPENDENTE"));
    }

    /// <summary>La riga dipendente dell'utente; null se non dipendente o assente.</summary>
    public virtual int? UtenteDipendente(IDbConnection conn, IDbTransaction tx, int idUtente)
        => conn.ExecuteScalar<int?>(
            "SELECT TOP 1 ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @idUtente",
            new { idUtente }, tx);

    /// <summary>
    /// Inserisce il dipendente responsabile come interfaccia del tipo dipendente se assente,
    /// secondo <see cref="ResponsabileAutoAppend"/>.
    /// </summary>
    public virtual void EnsureResponsabileInterfaccia(IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        // The Found flag is dropped. A missing project and a manager with no employee both reach
        // Decide as a null id.
        int? respDip = ProjectResponsabileDipendente(conn, tx, idProgetto).IdDipendente;
        // Managers of every phase in the project, the typeless root included; NULLs are kept in
        // the list.
        List<int?> respIds = [.. conn.Query<int?>(
            "SELECT ID_RESPONSABILE FROM PRG_FASI WHERE ID_PROGETTO = @idProgetto",
            new { idProgetto }, tx)];
        // One entry per interface of the project. Because of the LEFT JOIN, an interface whose
        // type row is missing has a null DIPENDENTE and counts as not an employee type. Only an
        // exact "Y" counts as true.
        List<ResponsabileAutoAppend.Interfaccia> tipi = [.. conn.Query(@"
            SELECT PI.ID_DIPENDENTE, PTI.DIPENDENTE
            FROM PRG_INTERFACCE PI
              LEFT OUTER JOIN PRG_TIPI_INTERF PTI ON PTI.ID_TIPO_INTERF = PI.ID_TIPO_INTERF
            WHERE PI.ID_PROGETTO = @idProgetto", new { idProgetto }, tx)
        .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
        .Select(r => new ResponsabileAutoAppend.Interfaccia(
            Cols.Str(r, "DIPENDENTE") == "Y", Cols.Integer(r, "ID_DIPENDENTE")))];
        // The append rule lives in ResponsabileAutoAppend.Decide. This method only gathers its
        // three inputs and writes when the decision is positive.
        ResponsabileAutoAppend.Decision d = ResponsabileAutoAppend.Decide(respDip, respIds, tipi);
        if (!d.ShouldAppend)
        {
            return;
        }
        // MIN picks the lowest employee-flagged interface type. With no such type, MIN still
        // returns one row holding NULL, which arrives here as null.
        int? idTipoInterf = conn.ExecuteScalar<int?>(
            "SELECT MIN(ID_TIPO_INTERF) FROM PRG_TIPI_INTERF WHERE DIPENDENTE = 'Y'", null, tx);
        // Returning here means the decision is silently not applied, and no sequence value is
        // consumed.
        if (!idTipoInterf.HasValue)
        {
            return;                             // nessun tipo dipendente configurato
        }
        // Goes through the virtual NextId, unlike EnsureDefaultFase, so an override does apply to
        // interface ids.
        int idInterf = NextId(conn, tx, "PRGN_ID_INTERF");
        // The employee written is the one chosen by the decision, d.IdDipendente, not respDip
        // directly. The cost starts at 0.
        conn.Execute(@"
            INSERT INTO PRG_INTERFACCE
              (ID_INTERF, ID_PROGETTO, ID_TIPO_INTERF, ID_DIPENDENTE, DESCR_INTERF, COSTO_PREVISTO)
            VALUES (@idInterf, @idProgetto, @idTipoInterf, @idDipendente, N'Responsabile', 0)",
            new { idInterf, idProgetto, idTipoInterf, idDipendente = d.IdDipendente }, tx);
    }

    /// <summary>Le righe baseline nel formato canonico del token (ordine d'id).</summary>
    public virtual List<string> BaselineTokens(IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        // The typeless root is excluded, so it never appears in a baseline. ORDER BY ID_FASE makes
        // two token lists from the same data compare position by position.
        IEnumerable<dynamic> rows = conn.Query(@"
            SELECT ID_FASE, ID_FASE_PADRE, SEQUENZA, COD_FASE, LIVELLO, ID_TIPO_FASE,
                   DESCR_FASE, ID_RESPONSABILE, DATA_INIZIO_PREV, DATA_FINE_PREV, DATA_INIZIO, DATA_FINE,
                   PERC_AVANZAMENTO, AVANZAMENTO_MANUALE, NOTIFICA, VISUALIZZA_GANTT, SOSPESA,
                   ORE_LAVORO_PREV, COSTO_ORARIO, ALTRI_COSTI, RICAVI_PREVISTI
            FROM PRG_FASI WHERE ID_PROGETTO = @idProgetto AND ID_TIPO_FASE IS NOT NULL
            ORDER BY ID_FASE", new { idProgetto }, tx);
        // One pipe-joined string per typed phase, in the query's id order.
        return [.. rows.Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Select(BaselineToken)];
    }

    /// <summary>
    /// Builds 21 fields in a fixed order, all rendered culture-independently. For example, phase 12
    /// with no parent, SEQUENZA 3 and COD_FASE "1.2" starts "12||3|1.2|...". Any change to the
    /// field order or to a formatter changes every token, so tokens built before the change no
    /// longer match tokens built after it.
    /// </summary>
    private static string BaselineToken(IDictionary<string, object?> r)
    {
        const string sep = "|";
        string[] parts =
        [
            IntToken(r, "ID_FASE"), IntToken(r, "ID_FASE_PADRE"), IntToken(r, "SEQUENZA"), StrToken(r, "COD_FASE"),
            IntToken(r, "LIVELLO"), IntToken(r, "ID_TIPO_FASE"), StrToken(r, "DESCR_FASE"), IntToken(r, "ID_RESPONSABILE"),
            DateToken(r, "DATA_INIZIO_PREV"), DateToken(r, "DATA_FINE_PREV"), DateToken(r, "DATA_INIZIO"), DateToken(r, "DATA_FINE"),
            IntToken(r, "PERC_AVANZAMENTO"), StrToken(r, "AVANZAMENTO_MANUALE"), StrToken(r, "NOTIFICA"),
            StrToken(r, "VISUALIZZA_GANTT"), StrToken(r, "SOSPESA"), DecToken(r, "ORE_LAVORO_PREV"), DecToken(r, "COSTO_ORARIO"),
            DecToken(r, "ALTRI_COSTI"), DecToken(r, "RICAVI_PREVISTI"),
        ];
        // Nothing is escaped, so text that itself contains "|" is joined as is.
        return string.Join(sep, parts);
    }
    /// <summary>
    /// Invariant culture means no group separators; a null becomes an empty field.
    /// </summary>
    internal static string IntToken(IDictionary<string, object?> row, string col)
        => Cols.Integer(row, col)?.ToString(CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Only the date part is kept, so two values on the same day with different times give the same
    /// token; a null becomes an empty field.
    /// </summary>
    internal static string DateToken(IDictionary<string, object?> row, string col)
        => Cols.Dt(row, col)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// FasiWriteRepository.Dec returns a non-nullable decimal, so this field is never empty.
    /// decimal.ToString keeps the scale, so 1.50 and 1.5 give different tokens.
    /// </summary>
    internal static string DecToken(IDictionary<string, object?> row, string col)
        => FasiWriteRepository.Dec(row, col).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A null and an empty string give the same field.
    /// </summary>
    internal static string StrToken(IDictionary<string, object?> row, string col) => Cols.Str(row, col) ?? "";

    /// <summary>L'albero delle fasi del progetto, bloccato in UPDLOCK.</summary>
    public virtual List<FaseTreeRow> LoadTreeForUpdate(IDbConnection conn, IDbTransaction tx, int idProgetto)
        => LoadTree(conn, tx, idProgetto, "WITH (UPDLOCK)");

    /// <summary>Albero senza lock.</summary>
    public virtual List<FaseTreeRow> LoadTree(IDbConnection conn, IDbTransaction tx, int idProgetto)
        => LoadTree(conn, tx, idProgetto, "");

    /// <summary>
    /// The hint is pasted straight into the SQL text; both callers pass only a fixed literal. Rows
    /// with the same SEQUENZA and DATA_INIZIO come back in no defined order.
    /// </summary>
    private static List<FaseTreeRow> LoadTree(IDbConnection conn, IDbTransaction tx, int idProgetto, string hint)
    {
        // The typeless root is not filtered out here; it comes back with IsDefault set.
        IEnumerable<dynamic> rows = conn.Query(@"
            SELECT ID_FASE, ID_FASE_PADRE, ID_TIPO_FASE, SEQUENZA, LIVELLO, COD_FASE
            FROM PRG_FASI " + hint + @"
            WHERE ID_PROGETTO = @idProgetto
            ORDER BY SEQUENZA, DATA_INIZIO", new { idProgetto }, tx);
        // The typeless root is part of the result and is marked with IsDefault, so callers can tell
        // it apart from typed phases.
        return [.. rows.Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Select(r => new FaseTreeRow(
            IdFase: Cols.IntOr(r, "ID_FASE", 0),
            IdFasePadre: Cols.Integer(r, "ID_FASE_PADRE"),
            Sequenza: Cols.IntOr(r, "SEQUENZA", 0),
            Livello: Cols.IntOr(r, "LIVELLO", 0),
            CodFase: Cols.Str(r, "COD_FASE") ?? "",
            IsDefault: !Cols.Integer(r, "ID_TIPO_FASE").HasValue))];
    }

    /// <summary>Anagrafiche tipo fase delle fasi mappate + checklist; mappa id -> anagrafica.</summary>
    public virtual Dictionary<int, TipoFaseRow> LoadTipiFase(
        IDbConnection conn, IDbTransaction tx, IReadOnlyCollection<int> ids)
    {
        // Dapper expands the IN @ids collection into one parameter per element.
        IEnumerable<dynamic> rows = conn.Query(@"
            SELECT ID_TIPO_FASE, DESCR_TIPO_FASE, NOTIFICA, ATTIVO, ID_TIPO_CKLIST
            FROM PRG_TIPI_FASE
            WHERE ID_TIPO_FASE IN @ids", new { ids }, tx);
        // Ids with no row in PRG_TIPI_FASE are simply missing from the map, and a null
        // ID_TIPO_CKLIST becomes 0. ToDictionary throws if the same id appears twice.
        return rows.Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Select(r => new TipoFaseRow(
            Id: Cols.IntOr(r, "ID_TIPO_FASE", 0),
            Descr: Cols.Str(r, "DESCR_TIPO_FASE"),
            Notifica: Cols.IsY(r, "NOTIFICA"),
            Attivo: Cols.IsY(r, "ATTIVO"),
            IdTipoCklist: Cols.IntOr(r, "ID_TIPO_CKLIST", 0))).ToDictionary(t => t.Id, t => t);
    }

    /// <summary>Il modello riesami del tipo fase (tipologia P).</summary>
    public virtual List<ChecklistTemplateRow> ChecklistTemplates(IDbConnection conn, IDbTransaction tx, int idTipoCklist)
    {
        // The INNER JOIN plus TIPOLOGIA = 'P' means a checklist type of any other kind gives an
        // empty list. ORDER BY SEQUENZA sets the order callers number the review rows in.
        IEnumerable<dynamic> rows = conn.Query(@"
            SELECT VC.RIF_NORMA, VC.DESCR_DOMANDA
            FROM VIS_CKLIST VC
              INNER JOIN VIS_TIPI_CKLIST VTC ON VTC.ID_TIPO_CKLIST = VC.ID_TIPO_CKLIST
            WHERE VTC.TIPOLOGIA = 'P' AND VC.ID_TIPO_CKLIST = @idTipoCklist
            ORDER BY VC.SEQUENZA", new { idTipoCklist }, tx);
        // Both texts stay nullable and are passed through as read.
        return [.. rows.Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Select(r => new ChecklistTemplateRow(
            RifNorma: Cols.Str(r, "RIF_NORMA"), DescrDomanda: Cols.Str(r, "DESCR_DOMANDA")))];
    }

    /// <summary>Insert di una fase mappata con i valori di default.</summary>
    public virtual void InsertFase(
        IDbConnection conn, IDbTransaction tx, int idFase, int idProgetto, int? idFasePadre,
        int idTipoFase, int? idResponsabile, string notifica, string riesame)
        => conn.Execute(@"
            INSERT INTO PRG_FASI
              (ID_FASE, ID_FASE_PADRE, ID_TIPO_FASE, ID_PROGETTO, ID_RESPONSABILE, SEQUENZA,
               VISUALIZZA_GANTT, SOSPESA, RIESAME, DATA_INIZIO_PREV, DATA_FINE_PREV, DATA_INIZIO,
               DATA_FINE, PERC_AVANZAMENTO, DESCR_FASE, ORE_LAVORO_PREV, COSTO_ORARIO, ALTRI_COSTI,
               COD_FASE, LIVELLO, NOTIFICA, AVANZAMENTO_MANUALE, RICAVI_PREVISTI)
            VALUES
              (@idFase, @idFasePadre, @idTipoFase, @idProgetto, @idResponsabile, 1,
               'Y', 'N', @riesame, NULL, NULL, NULL,
               NULL, 0, N'', 0, 0, 0,
               N'', 0, @notifica, 'Y', 0)",
            new { idFase, idFasePadre, idTipoFase, idProgetto, idResponsabile, notifica, riesame }, tx);

    /// <summary>Un riesame della checklist, senza esito e senza note.</summary>
    public virtual void InsertRiesame(
        IDbConnection conn, IDbTransaction tx, int idRiga, int idProgetto, int idFase, int nroRiga,
        string? riferimenti, string? descrDomanda)
        => conn.Execute(@"
            INSERT INTO PRG_RIESAMI
              (ID_RIGA_RIESAME, ID_PROGETTO, ID_FASE, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA,
               ID_TIPO_ESITO, NOTE)
            VALUES (@idRiga, @idProgetto, @idFase, @nroRiga, @riferimenti, @descrDomanda, NULL, NULL)",
            new { idRiga, idProgetto, idFase, nroRiga, riferimenti, descrDomanda }, tx);

    /// <summary>Rinumerazione: sequenza, livello e codice della fase.</summary>
    public virtual void UpdateFaseNumber(
        IDbConnection conn, IDbTransaction tx, int idFase, int sequenza, int livello, string codFase)
        => conn.Execute(
            "UPDATE PRG_FASI SET SEQUENZA = @sequenza, LIVELLO = @livello, COD_FASE = @codFase WHERE ID_FASE = @idFase",
            new { idFase, sequenza, livello, codFase }, tx);

    /// <summary>Il cambio genitore, solo per fasi con tipo; ritorna le righe toccate.</summary>
    public virtual int UpdateFaseParent(IDbConnection conn, IDbTransaction tx, int idFase, int? idFasePadre)
        => conn.Execute(@"
            UPDATE PRG_FASI SET ID_FASE_PADRE = @idFasePadre
            WHERE ID_FASE = @idFase AND ID_TIPO_FASE IS NOT NULL", new { idFase, idFasePadre }, tx);

    /// <summary>Dati per l'eliminazione in UPDLOCK; null: fase assente.</summary>
    public virtual FaseDeleteRow? LoadFaseForDelete(IDbConnection conn, IDbTransaction tx, int idFase)
        => LoadFaseForDelete(conn, tx, idFase, "WITH (UPDLOCK)");

    /// <summary>Gemello senza lock.</summary>
    public virtual FaseDeleteRow? ReadFaseForDelete(IDbConnection conn, IDbTransaction tx, int idFase)
        => LoadFaseForDelete(conn, tx, idFase, "");

    /// <summary>
    /// Same hint rule as LoadTree: only the literal passed by the two public variants is added to
    /// the SQL.
    /// </summary>
    private static FaseDeleteRow? LoadFaseForDelete(IDbConnection conn, IDbTransaction tx, int idFase, string hint)
    {
        IEnumerable<dynamic> rows = conn.Query(@"
            SELECT ID_PROGETTO, ID_TIPO_FASE, PERC_AVANZAMENTO, DATA_FINE
            FROM PRG_FASI " + hint + @"
            WHERE ID_FASE = @idFase", new { idFase }, tx);
        // Materialised so an unknown id can be reported as null instead of failing.
        List<dynamic> list = [.. rows];
        if (list.Count == 0)
        {
            return null;
        }
        // Only the first row is read, since the lookup is by ID_FASE.
        IDictionary<string, object?> r = DapperExtensions.AsDict((IDictionary<string, object?>)list[0]);
        // Returns the values DeleteFase also checks: the type, the progress (PERC_AVANZAMENTO <>
        // 100) and DATA_FINE. This lets the caller tell why a delete would be refused before it
        // runs. A null progress reads as 0.
        return new FaseDeleteRow(
            IdProgetto: Cols.IntOr(r, "ID_PROGETTO", 0),
            IsDefault: !Cols.Integer(r, "ID_TIPO_FASE").HasValue,
            Perc: Cols.IntOr(r, "PERC_AVANZAMENTO", 0),
            DataFine: Cols.Dt(r, "DATA_FINE"));
    }

    /// <summary>Promemoria 38, attivita, costi, ricavi collegati alla fase.</summary>
    public virtual FaseReferenceFlags LoadFaseReferences(IDbConnection conn, IDbTransaction tx, int idFase)
    {
        // A SELECT with no FROM always returns exactly one row, which is what Single expects. Each
        // EXISTS becomes 1 or 0. Only reminders with KORD_APP = 38 count, matching the same filter
        // in DeleteFase.
        IDictionary<string, object?> r = DapperExtensions.AsDict((IDictionary<string, object?>)conn.Query(@"
            SELECT
              CASE WHEN EXISTS (SELECT 1 FROM DIS_PROMEMORIA WHERE ASF_PR_ID_FASE = @idFase AND KORD_APP = 38) THEN 1 ELSE 0 END AS PROMEMORIA,
              CASE WHEN EXISTS (SELECT 1 FROM PRG_ATTIVITA WHERE ID_FASE = @idFase) THEN 1 ELSE 0 END AS ATTIVITA,
              CASE WHEN EXISTS (SELECT 1 FROM PRG_COSTI WHERE ID_FASE = @idFase) THEN 1 ELSE 0 END AS COSTI,
              CASE WHEN EXISTS (SELECT 1 FROM PRG_RICAVI WHERE ID_FASE = @idFase) THEN 1 ELSE 0 END AS RICAVI",
            new { idFase }, tx).Single());
        // Child phases are not part of these flags; only DeleteFase checks for them, through its
        // own NOT EXISTS.
        return new FaseReferenceFlags(
            Promemoria: Cols.IntOr(r, "PROMEMORIA", 0) == 1,
            Attivita: Cols.IntOr(r, "ATTIVITA", 0) == 1,
            Costi: Cols.IntOr(r, "COSTI", 0) == 1,
            Ricavi: Cols.IntOr(r, "RICAVI", 0) == 1);
    }

    /// <summary>I riesami della fase, rimossi prima dell'eliminazione.</summary>
    public virtual void DeleteRiesamiOfFase(IDbConnection conn, IDbTransaction tx, int idFase)
        => conn.Execute("DELETE FROM PRG_RIESAMI WHERE ID_FASE = @idFase", new { idFase }, tx);

    /// <summary>Le interfacce collegate alla fase, rimosse prima dell'eliminazione.</summary>
    public virtual void DeleteInterfacceOfFase(IDbConnection conn, IDbTransaction tx, int idFase)
        => conn.Execute("DELETE FROM PRG_INTERF_FASI WHERE ID_FASE = @idFase", new { idFase }, tx);

    /// <summary>
    /// Il DELETE guardato: la fase sparisce solo da spoglia (tutte le NOT EXISTS).
    /// Ritorna le righe toccate.
    /// </summary>
    public virtual int DeleteFase(IDbConnection conn, IDbTransaction tx, int idFase)
        => conn.Execute(@"
            DELETE FROM PRG_FASI
            WHERE ID_FASE = @idFase
              AND PERC_AVANZAMENTO <> 100
              AND DATA_FINE IS NULL
              AND ID_TIPO_FASE IS NOT NULL
              AND NOT EXISTS (SELECT 1 FROM PRG_FASI C WHERE C.ID_FASE_PADRE = @idFase)
              AND NOT EXISTS (SELECT 1 FROM DIS_PROMEMORIA P WHERE P.ASF_PR_ID_FASE = @idFase AND P.KORD_APP = 38)
              AND NOT EXISTS (SELECT 1 FROM PRG_ATTIVITA A WHERE A.ID_FASE = @idFase)
              AND NOT EXISTS (SELECT 1 FROM PRG_COSTI CO WHERE CO.ID_FASE = @idFase)
              AND NOT EXISTS (SELECT 1 FROM PRG_RICAVI R WHERE R.ID_FASE = @idFase)", new { idFase }, tx);

    /// <summary>Le fasi sorgente della duplicazione con i loro parametri.</summary>
    public virtual List<FaseDupSourceFase> LoadDuplicableFasi(IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        // No type filter, so the typeless root is among the sources, and there is no ORDER BY.
        // Callers that need parents before children must order the list themselves.
        IEnumerable<dynamic> rows = conn.Query(@"
            SELECT ID_FASE, ID_FASE_PADRE, SEQUENZA, ID_TIPO_FASE, ID_RESPONSABILE, VISUALIZZA_GANTT,
                   SOSPESA, RIESAME, DESCR_FASE, ORE_LAVORO_PREV, COSTO_ORARIO, ALTRI_COSTI, NOTIFICA,
                   AVANZAMENTO_MANUALE, RICAVI_PREVISTI
            FROM PRG_FASI WHERE ID_PROGETTO = @idProgetto", new { idProgetto }, tx);
        // Only RIESAME is trimmed; every other text column is passed through as read. The decimals
        // go through FasiWriteRepository.Dec, which gives non-nullable values, unlike ORE_PREVISTE
        // in the link loader.
        return [.. rows.Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Select(r => new FaseDupSourceFase(
            IdFase: Cols.IntOr(r, "ID_FASE", 0),
            IdFasePadre: Cols.Integer(r, "ID_FASE_PADRE"),
            Sequenza: Cols.IntOr(r, "SEQUENZA", 0),
            IdTipoFase: Cols.Integer(r, "ID_TIPO_FASE"),
            IdResponsabile: Cols.Integer(r, "ID_RESPONSABILE"),
            VisualizzaGantt: Cols.Str(r, "VISUALIZZA_GANTT"),
            Sospesa: Cols.Str(r, "SOSPESA"),
            Riesame: Cols.Str(r, "RIESAME")?.Trim(),
            DescrFase: Cols.Str(r, "DESCR_FASE"),
            OreLavoroPrev: FasiWriteRepository.Dec(r, "ORE_LAVORO_PREV"),
            CostoOrario: FasiWriteRepository.Dec(r, "COSTO_ORARIO"),
            AltriCosti: FasiWriteRepository.Dec(r, "ALTRI_COSTI"),
            Notifica: Cols.Str(r, "NOTIFICA"),
            AvanzamentoManuale: Cols.Str(r, "AVANZAMENTO_MANUALE"),
            RicaviPrevisti: FasiWriteRepository.Dec(r, "RICAVI_PREVISTI")))];
    }

    /// <summary>I legami fase-interfaccia; ORE_PREVISTE puo essere null e resta tale.</summary>
    public virtual List<FaseDupSourceInterfFase> LoadDuplicableInterfFasi(
        IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        // Reads every phase-interface link of the project, which may include links to the root
        // phase.
        IEnumerable<dynamic> rows = conn.Query(@"
            SELECT ID_FASE, ID_INTERF, SEQUENZA, NOTE, ORE_PREVISTE
            FROM PRG_INTERF_FASI WHERE ID_PROGETTO = @idProgetto", new { idProgetto }, tx);
        // A null ID_FASE or ID_INTERF becomes 0, while SEQUENZA and ORE_PREVISTE keep their nulls.
        return [.. rows.Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Select(r => new FaseDupSourceInterfFase(
            IdFase: Cols.IntOr(r, "ID_FASE", 0),
            IdInterf: Cols.IntOr(r, "ID_INTERF", 0),
            Sequenza: Cols.Integer(r, "SEQUENZA"),
            Note: Cols.Str(r, "NOTE"),
            OrePreviste: DecOrNull(r, "ORE_PREVISTE")))];
    }

    /// <summary>
    /// Keeps NULL as null instead of turning it into 0, so a duplicated link copies the source
    /// exactly.
    /// </summary>
    private static decimal? DecOrNull(IDictionary<string, object?> r, string col)
    {
        // A missing column and a null value are both treated as no value.
        if (!r.TryGetValue(col, out object? v) || v == null)
        {
            return null;
        }
        // Accepts any numeric type Convert handles: an int 8 becomes 8m, a double 7.5 becomes
        // 7.5m.
        return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    }

    /// <summary>I riesami delle fasi sorgente.</summary>
    public virtual List<FaseDupSourceRiesame> LoadDuplicableRiesami(IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        // Ordered by ID_RIGA_RIESAME, so copies can be inserted in the same order as the source
        // rows.
        IEnumerable<dynamic> rows = conn.Query(@"
            SELECT ID_RIGA_RIESAME, ID_FASE, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA
            FROM PRG_RIESAMI WHERE ID_PROGETTO = @idProgetto ORDER BY ID_RIGA_RIESAME", new { idProgetto }, tx);
        // A null NRO_RIGA stays null, while a null id or phase becomes 0.
        return [.. rows.Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Select(r => new FaseDupSourceRiesame(
            IdRigaRiesame: Cols.IntOr(r, "ID_RIGA_RIESAME", 0),
            IdFase: Cols.IntOr(r, "ID_FASE", 0),
            NroRiga: Cols.Integer(r, "NRO_RIGA"),
            Riferimenti: Cols.Str(r, "RIFERIMENTI"),
            DescrDomanda: Cols.Str(r, "DESCR_DOMANDA")))];
    }

    /// <summary>La fase duplicata: date, avanzamento, codice e livello azzerati.</summary>
    public virtual void InsertDuplicatedFase(IDbConnection conn, IDbTransaction tx, int idProgetto, FaseDupNewFase f)
        => conn.Execute(@"
            INSERT INTO PRG_FASI
              (ID_FASE, ID_FASE_PADRE, ID_TIPO_FASE, ID_PROGETTO, ID_RESPONSABILE, SEQUENZA,
               VISUALIZZA_GANTT, SOSPESA, RIESAME, DATA_INIZIO_PREV, DATA_FINE_PREV, DATA_INIZIO,
               DATA_FINE, PERC_AVANZAMENTO, DESCR_FASE, ORE_LAVORO_PREV, COSTO_ORARIO, ALTRI_COSTI,
               COD_FASE, LIVELLO, NOTIFICA, AVANZAMENTO_MANUALE, RICAVI_PREVISTI)
            VALUES
              (@id, @idPadre, @idTipoFase, @idProgetto, @idResponsabile, @sequenza,
               @visualizzaGantt, @sospesa, @riesame, NULL, NULL, NULL,
               NULL, 0, @descrFase, @oreLavoroPrev, @costoOrario, @altriCosti,
               N'', 0, @notifica, @avanzamentoManuale, @ricaviPrevisti)",
            new
            {
                id = f.IdFase, idPadre = f.IdFasePadre, f.Source.IdTipoFase, idProgetto,
                f.Source.IdResponsabile, f.Sequenza,
                visualizzaGantt = f.Source.VisualizzaGantt, sospesa = f.Source.Sospesa, riesame = f.Riesame,
                descrFase = f.Source.DescrFase, oreLavoroPrev = f.Source.OreLavoroPrev,
                costoOrario = f.Source.CostoOrario, altriCosti = f.Source.AltriCosti, notifica = f.Source.Notifica,
                avanzamentoManuale = f.Source.AvanzamentoManuale, ricaviPrevisti = f.Source.RicaviPrevisti,
            }, tx);

    /// <summary>Un legame duplicato; le ore restano null se sorgenti null.</summary>
    public virtual void InsertDuplicatedInterfFase(IDbConnection conn, IDbTransaction tx, int idProgetto, FaseDupNewInterfFase l)
        => conn.Execute(@"
            INSERT INTO PRG_INTERF_FASI (ID_PROGETTO, ID_FASE, ID_INTERF, SEQUENZA, NOTE, ORE_PREVISTE)
            VALUES (@idProgetto, @idFase, @idInterf, @sequenza, @note, @orePreviste)",
            new { idProgetto, idFase = l.IdFase, idInterf = l.IdInterf, l.Sequenza, note = l.Note, l.OrePreviste }, tx);

    /// <summary>Un riesame duplicato.</summary>
    public virtual void InsertDuplicatedRiesame(IDbConnection conn, IDbTransaction tx, int idProgetto, FaseDupNewRiesame r)
        => conn.Execute(@"
            INSERT INTO PRG_RIESAMI
              (ID_RIGA_RIESAME, ID_PROGETTO, ID_FASE, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, ID_TIPO_ESITO, NOTE)
            VALUES (@id, @idProgetto, @idFase, @nroRiga, @riferimenti, @descrDomanda, NULL, NULL)",
            new { id = r.IdRigaRiesame, idProgetto, idFase = r.IdFase, nroRiga = r.NroRiga,
                  riferimenti = r.Riferimenti, descrDomanda = r.DescrDomanda }, tx);
}
