/*
 * Supplies the database side effects of saving a progetto header. The read methods each open their
 * own connection for configuration and display text, and return a neutral value when the row is
 * missing. The write methods instead take the caller's connection and transaction, so their
 * changes commit or roll back together with the header save. Writes cover the default fase dates,
 * a storia promemoria dated from the database clock, and a message with recipient and link rows
 * telling the new responsabile about the assignment.
 */
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Promemoria;

namespace Syrilio.Progetti;

/// <summary>Side-effects for the progetto header: default-fase date follow-up, storia/promemoria
/// on responsabile/priorità change, and the new-responsabile message. Each method is
/// virtual so it can be overridden.</summary>
public class ProgettoHeaderSideEffectsRepository
{
    /// <summary>
    /// Supplies the connections that the read methods open for themselves.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Receives promemoria inserts; when the constructor gets none, it builds one over the same
    /// connection factory.
    /// </summary>
    private readonly PromemoriaWriteRepository _promemoria;

    public ProgettoHeaderSideEffectsRepository(IDbConnectionFactory db, PromemoriaWriteRepository? promemoria = null)
    { _db = db; _promemoria = promemoria ?? new PromemoriaWriteRepository(db); }

    // ---------------------------------------------------------------- read configuration

    /// <summary>PRG_PARAMETRI storia/promemoria configuration.</summary>
    public virtual ProgettoStoriaParams StoriaParams()
    {
        using var conn = _db.Create();
        var p = conn.Query("""
            SELECT TOP 1 ID_TIPO_EVENTO_STORIA_FASI, ID_STATO_EVENTO_STORIA_FASI,
                   EVENTO_INSERIMENTO_FASE, EVENTO_ELIMINAZIONE_FASE,
                   EVENTO_CAMBIO_RESP_FASE, EVENTO_CAMBIO_PRIORITA
            FROM PRG_PARAMETRI
            """, null).FirstOrDefault();
        // An empty PRG_PARAMETRI table yields zero ids and all flags off rather than an error.
        if (p == null) return new ProgettoStoriaParams(0, 0, false, false, false, false);
        var d = ((IDictionary<string, object>)p).AsDict();
        // The arguments follow the record's positional order, not the SELECT's column order, and
        // all four flags are bool, so reordering either side swaps flags without any compile
        // error.
        return new ProgettoStoriaParams(
            Cols.IntOr(d, "ID_TIPO_EVENTO_STORIA_FASI", 0),
            Cols.IntOr(d, "ID_STATO_EVENTO_STORIA_FASI", 0),
            Cols.IsY(d, "EVENTO_CAMBIO_RESP_FASE"),
            Cols.IsY(d, "EVENTO_CAMBIO_PRIORITA"),
            Cols.IsY(d, "EVENTO_INSERIMENTO_FASE"),
            Cols.IsY(d, "EVENTO_ELIMINAZIONE_FASE"));
    }

    /// <summary>
    /// Looks up the outgoing responsabile in V_UTENTI_DIPENDENTI, not NGT_UTENTI, and returns an
    /// empty string when no row matches.
    /// </summary>
    public virtual string DescrResponsabilePrecedente(int idUtente)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<string?>(
            "SELECT DESCR_UTENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @idUtente",
            new { idUtente }) ?? "";
    }

    /// <summary>
    /// Looks up the incoming responsabile in NGT_UTENTI and returns an empty string when it is not
    /// found.
    /// </summary>
    public virtual string DescrResponsabileNuovo(int idUtente)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<string?>(
            "SELECT DESCR_UTENTE FROM NGT_UTENTI WHERE ID_UTENTE = @idUtente",
            new { idUtente }) ?? "";
    }

    public virtual string DescrPriorita(int? idTipoPriorita)
    {
        // A null priority and an unknown priority both give a single space, not an empty string.
        if (idTipoPriorita == null) return " ";
        using var conn = _db.Create();
        return conn.ExecuteScalar<string?>(
            "SELECT DESCR_PRIORITA FROM PRG_TIPI_PRIORITA WHERE ID_TIPO_PRIORITA = @id",
            new { id = idTipoPriorita }) ?? " ";
    }

    // ---------------------------------------------------------------- writes

    /// <summary>Header save: synchronise the default fase dates.</summary>
    public virtual void SyncDefaultFase(IDbConnection conn, IDbTransaction tx, int idProgetto,
        DateTime? inizioPrev, DateTime? finePrev, DateTime? inizio, DateTime? fine) =>
        conn.Execute(@"
            UPDATE PRG_FASI SET
              DATA_INIZIO_PREV = @inizioPrev,
              DATA_FINE_PREV = @finePrev,
              DATA_INIZIO = CASE WHEN @inizio IS NULL THEN DATA_INIZIO ELSE @inizio END,
              DATA_FINE = @fine
            WHERE ID_PROGETTO = @idProgetto AND ID_TIPO_FASE IS NULL",
            new { idProgetto, inizioPrev, finePrev, inizio, fine }, tx);

    /// <summary>
    /// Records a storia event as a promemoria on the progetto, inside the caller's transaction.
    /// </summary>
    public virtual void InsertStoriaPromemoria(IDbConnection conn, IDbTransaction tx, int idProgetto,
        int idTipoPromemoria, int idStatoPromemoria, string descr, int userId)
    {
        // Reads the time from the database server inside the transaction, so the promemoria time
        // follows the server clock, not this machine's.
        var row = conn.ExecuteScalar<DateTime>("SELECT GETDATE()", null, tx);
        // Holds the fraction of the day already elapsed; for example, 12:00 gives 0.5.
        double today = row.TimeOfDay.TotalDays;
        // The end is 1/48 of a day later, which is 30 minutes; a start of 0.5 ends at about
        // 0.5208.
        var times = PromemoriaRules.ComputeTimes(row.Date, today, today + 1.0 / 48);
        _promemoria.Create(conn, tx, PromemoriaModules.Progetti, idProgetto,
            new PromemoriaForm(idTipoPromemoria, idStatoPromemoria, descr,
                null, null, null, null, null), times, userId);
    }

    /// <summary>sendResponsabileMessage: notify the newly assigned responsabile.</summary>
    public virtual void SendResponsabileMessage(IDbConnection conn, IDbTransaction tx, int idProgetto, int newResponsabile, int senderUserId)
    {
        // The tipo join is inner, so a progetto whose tipo row is missing finds nothing. The
        // cliente join is left, so a progetto without a conto still gets a message with an empty
        // Cliente.
        var pr = conn.QueryFirstOrDefault(@"
            SELECT PP.COD_PROGETTO, PP.DESCR_PROGETTO, PP.DATA_INIZIO, PP.DATA_FINE_PREV,
                   PTP.DESCR_TIPO_PROGETTO, GCF.RAGIONE_SOCIALE AS DESCR_CLIENTE
              FROM PRG_PROGETTI PP
              JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
              LEFT JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PP.ID_CONTO
             WHERE PP.ID_PROGETTO = @idProgetto", new { idProgetto }, tx);
        // An unknown progetto sends no message and raises no error.
        if (pr == null) return;
        var p = ((IDictionary<string, object>)pr).AsDict();
        // Formats a date column as Italian text, or gives an empty string when the column is null.
        string DateText(string key) => Cols.Dt(p, key)?.ToItalianDate() ?? "";
        var sender = conn.ExecuteScalar<string?>(
            "SELECT DESCR_UTENTE FROM NGT_UTENTI WHERE ID_UTENTE = @id", new { id = senderUserId }, tx) ?? "";
        // The date in the text uses DateTime.Now from this process, unlike the GETDATE() stored on
        // the message row. Lines are separated with CRLF.
        string text = $"Il {DateTime.Now.ToItalianDate()} ti è stata assegnata da {sender} la responsabilità della gestione del seguente progetto:\r\n" +
                      $"Codice: {Cols.Str(p, "COD_PROGETTO") ?? ""}\r\n\r\n" +
                      $"Descrizione: {Cols.Str(p, "DESCR_PROGETTO") ?? ""}\r\n\r\n" +
                      $"Tipo: {Cols.Str(p, "DESCR_TIPO_PROGETTO") ?? ""}\r\n\r\n" +
                      $"Data inizio: {DateText("DATA_INIZIO")}    Data fine prevista: {DateText("DATA_FINE_PREV")}\r\n\r\n" +
                      $"Cliente: {Cols.Str(p, "DESCR_CLIENTE") ?? ""}";

        // Takes the message id from the named sequence inside the same transaction, so a rollback
        // discards the message together with the header save.
        int idMsg = Sequences.NextId(conn, tx, "MSGN_ID_MESSAGGIO");
        conn.Execute("""
            INSERT INTO MSG_MESSAGGI (ID_MESSAGGIO, OGGETTO, TESTO, ID_UTENTE, DATA_MESSAGGIO, ELIMINATO,
                                      RICHIEDI_CONFERMA, ID_FILE_DOC, ID_ORIGINE_DOC)
            VALUES (@idMsg, @oggetto, @testo, @sender, GETDATE(), 'N', 'N', 0, 0)
            """, new { idMsg, oggetto = "Assegnazione responsabilità progetto", testo = text, sender = senderUserId }, tx);
        // Adds the new responsabile as the only recipient, with every status flag set to 'N'.
        conn.Execute("""
            INSERT INTO MSG_DESTINATARI (ID_MESSAGGIO, ID_UTENTE, ELIMINATO, NOTIFICATO, LETTO, APERTO)
            VALUES (@idMsg, @uid, 'N', 'N', 'N', 'N')
            """, new { idMsg, uid = newResponsabile }, tx);
        int idLink = Sequences.NextId(conn, tx, "MSGN_ID_MSG_LINK");
        // Links the message to the progetto id; the column name ID_MESSAGIO is used exactly as the
        // table defines it.
        conn.Execute("INSERT INTO MSG_LINK (ID_LINK, ID_MESSAGIO, KORD_APP, ID_ITEM) VALUES (@idLink, @idMsg, 38, @idProgetto)",
            new { idLink, idMsg, idProgetto }, tx);
    }
}
