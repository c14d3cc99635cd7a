/*
 * Builds the parameter object for one disposition's EVA_ATTIVITA insert or update, and copies
 * checklist questions from one disposition to another of the same event inside the caller's
 * transaction. Args passes the same key as both id and idAttivita, so either statement can bind
 * it.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

public sealed partial class DisposizioniWriteRepository
{
    /// <summary>
    /// Parameters of the EVA_ATTIVITA insert/update statements for one disposition form; flags are
    /// stored as "Y"/"N".
    /// </summary>
    private static object Args(EventoDisposizioneForm f, int key, int idEvento, int userId) => new
    {
        id = key,
        idAttivita = key,
        idEvento,
        userId,
        idTipo = f.IdTipoAttivita,
        descr = f.Descr,
        dataPrevista = f.DataPrevista,
        ore = f.Ore,
        idResp = f.IdRespAttivita,
        isFunction = Yn(f.IsFunction),
        oraPrevista = f.OraPrevista,
        orarioFine = f.OrarioFine,
        notifica = Yn(f.Notifica),
        nResp = Yn(f.NotifyResponsible),
        nExec = Yn(f.NotifyExecutor),
        nInsUser = Yn(f.NotifyInsUser),
        nPerRef = Yn(f.NotifyPerReference),
        nCliforRef = Yn(f.NotifyCliforReference),
        nOthers = f.NotifyOthers,
        nInAdvance = Yn(f.NotifyInAdvance),
        nAdvanceDays = f.NotifyAdvanceDays,
        nDelays = Yn(f.NotifyDelays),
        nDelaysDays = f.NotifyDelaysDays,
        nDelaysCont = Yn(f.NotifyDelaysContinue),
        nDelaysContDays = f.NotifyDelaysContinueDays,
        nOnClose = Yn(f.NotifyOnClose),
        nOnExec = Yn(f.NotifyOnExecution),
    };

    /// <summary>
    /// Every boolean flag in Args goes through here, while day counts and the NotifyOthers value
    /// pass through unchanged.
    /// </summary>
    private static string Yn(bool b) => b ? "Y" : "N";

    /// <summary>
    /// Copies the checklist questions of a disposition onto another one of the same event: question
    /// definitions only (row number, references, text, notes, mandatory flag), each with a new id.
    /// </summary>
    private static void CopyDomande(IDbConnection conn, IDbTransaction tx, int idEvento, int fromAttivita, int toAttivita)
    {
        // All source rows are read into a list, in NRO_RIGA order, before any insert runs. If the
        // source disposition has no questions, nothing is inserted. The SQL turns a null MANDATORY
        // into 'N' and trims trailing spaces.
        foreach (var raw in conn.Query(@"
            SELECT NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, NOTE, RTRIM(ISNULL(MANDATORY,'N')) AS MANDATORY
            FROM EVA_DOMANDE_EVENTO WHERE ID_ATTIVITA=@from AND ID_EVENTO=@idEvento ORDER BY NRO_RIGA",
            new { from = fromAttivita, idEvento }, tx).AsList())
        {
            // The dynamic Dapper row is read as a dictionary so the Cols helpers can look up
            // columns by name.
            var row = ((IDictionary<string, object?>)raw).AsDict();
            // Each copy draws its own id from the SeqDomanda sequence on the same transaction.
            var nid = Sequences.NextId(conn, tx, SeqDomanda);
            // A null NRO_RIGA is stored as 0, a null question text as an empty string, and a null
            // flag as "N". References and notes stay null.
            conn.Execute(@"
                INSERT INTO EVA_DOMANDE_EVENTO (ID_DOMANDA, ID_EVENTO, ID_ATTIVITA, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, NOTE, MANDATORY)
                VALUES (@idDom, @idEvento, @att, @nro, @rif, @descr, @note, @mand)",
                new { idDom = nid, idEvento, att = toAttivita, nro = Cols.IntOr(row, "NRO_RIGA", 0),
                      rif = Cols.Str(row, "RIFERIMENTI"), descr = Cols.Str(row, "DESCR_DOMANDA") ?? "",
                      note = Cols.Str(row, "NOTE"), mand = Cols.Str(row, "MANDATORY") ?? "N" }, tx);
        }
    }
}
