/*
 * The insert of a new work order, shared by Create and CreateAndClose. It runs the save
 * validations, inserts the head row, then the checklist (the rows the form carries, or the
 * program's template) and, for a program's order, the material checklist of the program.
 */
using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Interventi;

public partial class InterventiRepository
{
    /// <summary>
    /// Inserts the work order of <paramref name="form"/> inside the caller's transaction and
    /// returns its id. The state is "A" with a planned date and "R" without, as the draft shows it.
    /// </summary>
    private static int CreateCore(IDbConnection conn, IDbTransaction tx, InterventoForm form, int userId,
        Func<int, IReadOnlySet<int>> editableCdataOf)
    {
        var stato = DbDate(form.DataPrevista) is null ? "R" : "A";
        Validate(conn, tx, form, stato, null);
        RequireType(conn, tx, form, form.ProgrammaId);
        var id = Sequences.NextId(conn, tx, "MANN_ID_TESTATA_OP");
        // A program's order keeps no title of its own: the program's title is its effective title.
        var title = InterventoDraftRules.StoredTitle(form.ProgrammaId is not null, form.Titolo, null);
        conn.Execute(@"INSERT INTO MAN_TESTATA_OPERAZIONI (ID_TESTATA_OP,ID_CESPITE,ID_PROG_OPERAZIONE,ID_TIPO_OPERAZIONE,
                DATA,DATA_PREVISTA,DATA_FINE_PREVISTA,DATA_INIZIO_EFFETTIVO,DATA_EXEC,ID_RESPONSABILE,ID_UTENTE_RESPONSABILE,
                ID_CONTO_FORNITORE,ID_DIP_RICHIEDENTE,ID_TIPO_ATTUAZIONE,DESCR_TITOLO_OPERAZIONE,DESCR_OPERAZIONE_TXT,
                DESCR_OPERAZIONE_HTML,COSTO_FISSO,COSTO_TOTALE,ORE_LAVORO_PREVISTE,ORE_LAVORO_EFFETTIVE,ORA_INIZIO,ORA_FINE,
                STATO,ID_UTENTE_INS)
            VALUES (@id,@CespiteId,@ProgrammaId,@TipoOperazioneId,@data,@dataPrevista,@dataFinePrevista,@dataInizio,@dataExec,
                @EsecutoreId,@ResponsabileId,@FornitoreId,@RichiedenteId,@AttuazioneId,@title,@txt,@html,@CostoFisso,@CostoFisso,
                @OrePreviste,@OreEffettive,@oraInizio,@oraFine,@stato,@userId)",
            new
            {
                id, form.CespiteId, form.ProgrammaId, form.TipoOperazioneId,
                data = RequestDateTime(form),
                dataPrevista = DbDate(form.DataPrevista),
                dataFinePrevista = DbDate(form.DataFinePrevista),
                dataInizio = DbDate(form.DataInizioEffettivo),
                dataExec = ExecutionDateTime(form),
                form.EsecutoreId, form.ResponsabileId, form.FornitoreId, form.RichiedenteId, form.AttuazioneId,
                title,
                txt = NoteHtml.ToPlainText(form.DescrizioneHtml),
                html = NoteHtml.Wrap(form.DescrizioneHtml),
                form.CostoFisso, form.OrePreviste, form.OreEffettive,
                oraInizio = TimeValue(form.OraInizio),
                oraFine = TimeValue(form.OraFine),
                stato, userId
            }, tx);
        // The checklist the form carries (the draft's rows, template rows with negative ids), or the
        // program's template when the form carries none.
        var rows = form.Checklist
            ?? (form.ProgrammaId is int programId
                ? DraftChecklist(conn, form.CespiteId, programId, tx)
                : Array.Empty<InterventoChecklistRow>());
        ReplaceChecklist(conn, tx, id, form.CespiteId, rows, requireComplete: false, userId, editableCdataOf);
        // A program's order gets one unacknowledged material row per active template row, the rows
        // DraftMaterials offered.
        if (form.ProgrammaId is int materialProgramId)
        {
            var templateIds = conn.Query<int>(@"SELECT ID_PRG_CHKLIST FROM MAN_PRG_MATERIALI_CHKLIST
                WHERE ID_CESPITE=@CespiteId AND ID_PROG_OPERAZIONE=@materialProgramId AND ATTIVO='Y' ORDER BY ID_PRG_CHKLIST",
                new { form.CespiteId, materialProgramId }, tx).ToList();
            foreach (var templateId in templateIds)
                conn.Execute(@"INSERT INTO MAN_INT_MATERIALI_CHKLIST (ID_INT_CHKLIST,ID_TESTATA_OP,ID_PRG_CHKLIST,PRESA_VISIONE)
                    VALUES (@rowId,@id,@templateId,'N')",
                    new { rowId = Sequences.NextId(conn, tx, "MANN_ID_INT_CHKLIST"), id, templateId }, tx);
        }
        return id;
    }
}
