/*
 * Decides whether an evento may be closed by collecting user-facing messages into a list rather
 * than throwing, so every problem found is reported together. Validate loads the head row through
 * LoadTestata and stops early when the evento is missing or its class has no result. Otherwise it
 * runs the head checks in ControllaTestata, then open dispositions, the mandatory-cost rule and
 * the custom-data checks. ControllaTestata always checks references and their custom data, and
 * checks analysis, disposition, cost and document rows only when the state is above 1. Every query
 * runs on the caller's connection and optional transaction, and messages come out in the order the
 * checks run.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Riferimenti.Domain;

namespace Syrilio.Evento;

/// <summary>
/// Server-side validation run before an evento is closed: result class, master-detail
/// required fields, analysis rows by type, dispositions, costs, documents and custom data.
/// </summary>
public static class EventoClosureValidator
{
    private const bool MailSenderActive = true;

    private const string MsgNoEsiti = "Non ci sono esiti assegnati a questa classe. In Opzioni Eventi è necessario assegnare almeno un esito ad una classe per poter chiudere un evento.";
    private const string MsgTipologia = "La tipologia dell'evento deve essere indicata!";
    private const string MsgDataEvento = "La data dell'evento deve essere indicata!";
    private const string MsgResponsabile = "Il responsabile della gestione dell'evento deve essere indicato!";
    private const string MsgCliente = "Il cliente deve essere indicato!";
    private const string MsgPrivato = "Il privato deve essere indicato!";
    private const string MsgCespite = "Il cespite deve essere indicato!";
    private const string MsgPersonale = "Il personale deve essere indicato";
    private const string MsgFunzione = "La funzione deve essere indicata!";
    private const string MsgProgetto = "Il progetto deve essere indicato!";
    private const string MsgArticolo = "L'articolo deve essere indicato!";
    private const string MsgEventoRef = "L'evento deve essere indicato";
    /// <summary>
    /// The placeholder takes a field name; the reference custom-data check and both evento
    /// custom-data checks use this template.
    /// </summary>
    private const string MsgFieldMustBeSpecified = "Il campo {0} deve essere specificato.";
    private const string MsgAnalisiNoTipo = "La riga di analisi n.{0}: è priva del tipo di analisi.";
    private const string MsgAnalisiNoDescr = "La riga di analisi n.{0}: è priva della descrizione.";
    private const string MsgAnalisiTipoMancante = "Non è stata inserita nessuna analisi di tipo:";
    private const string MsgCostoNoTipo = "Alcune righe costo sono prive del tipo costo";
    private const string MsgCostoZeroPrice = "Alcune righe costo hanno un prezzo uguale a zero.";
    private const string MsgDocNoDescr = "Per alcuni documenti non è inserita la descrizione.";
    private const string MsgDispNoDataEffettiva = "La disposizione n.{0}: è priva della data di attuazione effettiva.";
    private const string MsgCostiMandatory = "L'indicazione del costo è obbligatoria!";

    private const string MsgDispNoTipo = "La disposizione n.{0}: è priva del tipo disposizione";
    private const string MsgDispNoDescr = "La disposizione n.{0}: è priva della descrizione.";
    private const string MsgDispNoDataPrev = "La disposizione n.{0}: è priva della data di attuazione prevista";
    private const string MsgDispNoExecutor = "La disposizione n.{0}: è priva dell'indicazione dell'esecutore";
    /// <summary>
    /// This message and the next carry no disposition number, so two failing rows add two identical
    /// texts.
    /// </summary>
    private const string MsgOrarioFineMinore = "La data di fine deve essere maggiore della data di inizio";
    private const string MsgOreZero = "Le ore non possono essere zero";
    private const string MsgDispDataPrevMinore = "La disposizione n.{0}: ha la data di attuazione prevista minore di quella dell'evento";
    private const string MsgNotifTypeNotDefined = "La disposizione n.{0}: sono stati specificati il destinatari delle notifiche ma non un tipo di notifica.";
    private const string MsgNotifRecipNotSelected = "La disposizione n.{0}:è stato specificato almeno un tipo di notifica ma non sono stati specificati il destinatari.";

    // Order in which the reference kinds are checked.
    private static readonly int[] ReferenceKordOrder = [5, 46, 22, 7, 6, 38, 4, 14];

    /// <summary>
    /// Head values with database nulls already replaced in LoadTestata: zero for ids, cost and
    /// state, and "N" for the workflow type, so the checks below compare against 0 instead of
    /// testing for null.
    /// </summary>
    private sealed record Testata(int Tipologia, DateTime? DataEvento, int Responsabile,
        int Stato, string WorkflowType, int Template, int Classe, double CostoTotale,
        bool CostoObbligatorio);

    /// <summary>Runs every close check; an empty list means the evento can be closed.</summary>
    public static List<string> Validate(IDbConnection conn, int idEvento,
        IDbTransaction? tx = null, IReadOnlyList<CdataSection>? eventoCdata = null)
    {
        // The list is filled in place by every helper below; the caller reads an empty list as
        // nothing blocking the close.
        var errors = new List<string>();
        var t = LoadTestata(conn, idEvento, tx);
        if (t is null)
        {
            // An id with no head row gets the empty list back with no message.
            return errors;
        }

        // An event can only be closed with a classification result assigned.
        var hasResult = conn.ExecuteScalar<int?>(@"SELECT TOP 1 1
            FROM EVA_GRAVITA_EVENTO EGE
            JOIN EVA_GRAVITA_CLASSI EGC ON EGC.ID_GRAVITA = EGE.ID_GRAVITA
            WHERE EGC.ID_CLASSE = @classe", new { classe = t.Classe }, tx) is not null;
        // When the class has no linked result, only this one message is returned and none of the
        // other checks run. A class stored as null arrives here as 0.
        if (!hasResult)
        {
            errors.Add(MsgNoEsiti);
            return errors;
        }

        // The head checks run first, so their messages lead the list ahead of the open-disposition
        // and cost messages.
        ControllaTestata(conn, tx, idEvento, t, errors);

        // This runs whatever the evento state is: each disposition still lacking an actual date is
        // reported once by row number, in row order.
        foreach (var dispNumber in conn.Query<int>(
            "SELECT NRO_RIGA FROM EVA_ATTIVITA WHERE ID_EVENTO=@id AND DATA_EFFETTIVA IS NULL ORDER BY NRO_RIGA",
            new { id = idEvento }, tx))
        {
            errors.Add(string.Format(CultureInfo.InvariantCulture, MsgDispNoDataEffettiva, dispNumber));
        }

        // Costs are required only when the evento type flags them, the head total is 0 and no cost
        // row exists at all. For example, a flagged type with a total of 0 and one cost row passes
        // here.
        if (t.CostoObbligatorio && t.CostoTotale == 0
            && conn.ExecuteScalar<int>("SELECT COUNT(*) FROM EVA_COSTI WHERE ID_EVENTO=@id", new { id = idEvento }, tx) == 0)
        {
            errors.Add(MsgCostiMandatory);
        }

        CustomDataChecks(conn, tx, t, eventoCdata, errors);
        return errors;
    }

    /// <summary>
    /// Type, date and responsible checks always run, and so do both reference checks. The row-level
    /// checks are skipped for state 0 or 1, which also covers a null state loaded as 0.
    /// </summary>
    private static void ControllaTestata(IDbConnection conn, IDbTransaction? tx, int idEvento,
        Testata t, List<string> errors)
    {
        if (t.Tipologia <= 0)
        {
            errors.Add(MsgTipologia);
        }
        if (t.DataEvento is null)
        {
            errors.Add(MsgDataEvento);
        }

        // The reference-count check is done before the custom-data check of references, so count
        // messages come first.
        IsReferenceBlank(conn, tx, idEvento, t.Template, errors);
        ControllaRefCData(conn, tx, idEvento, errors);

        if (t.Responsabile <= 0)
        {
            errors.Add(MsgResponsabile);
        }

        if (t.Stato > 1)
        {
            ControllaRigheEvento(conn, tx, idEvento, t.Classe, errors);
            ControllaRigheAttivita(conn, tx, idEvento, t.DataEvento, errors);
            ControllaRigheCosto(conn, tx, idEvento, errors);
            ControllaRigheDocumento(conn, tx, idEvento, errors);
        }
    }

    /// <summary>Mandatory reference rows of the template that have no value yet.</summary>
    private static void IsReferenceBlank(IDbConnection conn, IDbTransaction? tx, int idEvento,
        int template, List<string> errors)
    {
        // Without a template there are no counts to enforce, but ControllaRefCData still runs from
        // ControllaTestata.
        if (template <= 0)
        {
            return;
        }

        // Only template rows with at least one mandatory row are loaded; each one carries the
        // reference kind, the type id, its display name and the minimum count.
        var requirements = conn.Query(@"
            SELECT ETR.KORD_APP AS KORD, ETR.ID_EVA_REFERENCE_TYPES AS TID, ERT.REF_NAME AS NAME, ETR.MANDATORY_ROWS AS MAND
            FROM EVA_TEMPL_REFERENCE ETR
              JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ETR.ID_EVA_REFERENCE_TYPES
            WHERE ETR.ID_TEMPLATE_EVENTO = @template AND ETR.MANDATORY_ROWS > 0", new { template }, tx)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();

        if (requirements.Count == 0)
        {
            return;
        }

        // The outer loop fixes the message order by kind as listed in ReferenceKordOrder, and the
        // inner loop orders by type id. Requirements whose kind is not in that array are never
        // checked.
        foreach (var kord in ReferenceKordOrder)
        {
            foreach (var r in requirements.Where(x => Cols.IntOr(x, "KORD", 0) == kord)
                .OrderBy(x => Cols.IntOr(x, "TID", 0)))
            {
                var typeId = Cols.IntOr(r, "TID", 0);
                var mand = Cols.IntOr(r, "MAND", 0);
                var name = Cols.Str(r, "NAME") ?? "";

                // A reference counts as filled only when its linked id is neither null nor 0.
                var filled = conn.ExecuteScalar<int>(@"
                    SELECT COUNT(*) FROM EVA_REFERENCES
                    WHERE ID_EVENTO=@id AND ID_EVA_REFERENCE_TYPES=@tid AND ID_FOR_ALL IS NOT NULL AND ID_FOR_ALL<>0",
                    new { id = idEvento, tid = typeId }, tx);

                // For example, a type requiring 2 rows with one filled reference yields "name: "
                // plus the kind's message once, not once per missing row.
                if (filled < mand)
                {
                    errors.Add(name + ": " + MessageForKord(kord));
                }
            }
        }
    }

    /// <summary>
    /// Maps each kind in ReferenceKordOrder to its message; any other kind gives an empty text.
    /// </summary>
    private static string MessageForKord(int kord) => kord switch
    {
        5 => MsgCliente,
        46 => MsgPrivato,
        22 => MsgCespite,
        7 => MsgPersonale,
        6 => MsgFunzione,
        38 => MsgProgetto,
        4 => MsgArticolo,
        14 => MsgEventoRef,
        _ => ""
    };

    /// <summary>Mandatory reference custom-data fields that have no value yet.</summary>
    private static void ControllaRefCData(IDbConnection conn, IDbTransaction? tx, int idEvento,
        List<string> errors)
    {
        // Works from every reference row of the evento, whether or not the template asks for that
        // type.
        var rows = conn.Query(
            "SELECT ID_EVA_REFERENCES AS RID, ID_EVA_REFERENCE_TYPES AS TID FROM EVA_REFERENCES WHERE ID_EVENTO=@id",
            new { id = idEvento }, tx).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        if (rows.Count == 0)
        {
            return;
        }

        // reference-type id -> its reference rows
        var refsByType = rows.GroupBy(r => Cols.IntOr(r, "TID", 0))
            .ToDictionary(g => g.Key, g => g.Select(r => Cols.IntOr(r, "RID", 0)).ToList());
        var typeIds = refsByType.Keys.ToList();
        var allRefIds = rows.Select(r => Cols.IntOr(r, "RID", 0)).ToList();

        var typeNames = conn.Query(
            "SELECT ID_EVA_REFERENCE_TYPES AS TID, REF_NAME AS NAME FROM EVA_REFERENCE_TYPES WHERE ID_EVA_REFERENCE_TYPES IN @typeIds",
            new { typeIds }, tx).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r))
            .ToDictionary(r => Cols.IntOr(r, "TID", 0), r => Cols.Str(r, "NAME") ?? "");

        // mandatory fields: definitions across the types + the filled (reference, field) pairs
        var fields = conn.Query(@"
            SELECT ID_EVA_REF_CDATA AS FID, ID_EVA_REFERENCE_TYPES AS TID, EVA_REF_CDATA_NAME AS FNAME, EVA_REF_CDATA_TYPE AS FTYPE
            FROM EVA_REFERENCE_CDATA
            WHERE ID_EVA_REFERENCE_TYPES IN @typeIds AND CHIUSURA='Y' AND ATTIVO='Y'
            ORDER BY SEQUENZA, EVA_REF_CDATA_NAME", new { typeIds }, tx)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        if (fields.Count == 0)
        {
            return;
        }

        // Holds every (reference, field) pair that has a non-blank value, gathered from all the
        // value tables involved.
        var filled = new HashSet<(int Rid, int Fid)>();
        // One query is made per distinct known field type, and the table name for it comes from
        // RefFieldType.ValueTable. Because the value is converted to text and trimmed, a value of
        // only spaces counts as empty.
        foreach (var vt in fields.Select(f => Cols.IntOr(f, "FTYPE", 0)).Where(RefFieldType.IsKnown).Distinct())
        {
            var table = RefFieldType.ValueTable(vt);
            foreach (var d in conn.Query(
                $"SELECT ID_EVA_REFERENCES AS RID, ID_EVA_REF_CDATA AS FID FROM {table}\n" +
                   "WHERE ID_EVA_REFERENCES IN @allRefIds\n" +
                   "     AND VALUE IS NOT NULL AND LTRIM(RTRIM(CONVERT(nvarchar(max), VALUE))) <> ''",
                new { allRefIds }, tx).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)))
            {
                filled.Add((Cols.IntOr(d, "RID", 0), Cols.IntOr(d, "FID", 0)));
            }
        }

        foreach (var tid in typeIds)
        {
            var name = typeNames.TryGetValue(tid, out var n) ? n : "";
            foreach (var f in fields.Where(x => Cols.IntOr(x, "TID", 0) == tid))
            {
                var fid = Cols.IntOr(f, "FID", 0);
                // A field is reported once per type when at least one reference of that type lacks
                // it. For example, with references 11 and 12 of type 3 and field 9 filled only on
                // 11, one message names field 9.
                if (refsByType[tid].Any(rid => !filled.Contains((rid, fid))))
                {
                    errors.Add(name + ": " + string.Format(CultureInfo.InvariantCulture,
                        MsgFieldMustBeSpecified, Cols.Str(f, "FNAME") ?? ""));
                }
            }
        }
    }

    /// <summary>Analysis rows without type or description, and mandatory analysis types of the class that are missing.</summary>
    private static void ControllaRigheEvento(IDbConnection conn, IDbTransaction? tx, int idEvento,
        int classe, List<string> errors)
    {
        // Rows are read in row-number order, so the per-row messages follow that order.
        var rows = conn.Query(
            "SELECT NRO_RIGA, ID_TIPO_RIGA, DESCR_RIGA FROM EVA_RIGHE_EVENTO WHERE ID_EVENTO=@id ORDER BY NRO_RIGA",
            new { id = idEvento }, tx).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        foreach (var r in rows)
        {
            var rowNumber = Cols.IntOr(r, "NRO_RIGA", 0);
            // A null type and a type of 0 are both treated as missing.
            if ((Cols.Integer(r, "ID_TIPO_RIGA") ?? 0) == 0)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, MsgAnalisiNoTipo, rowNumber));
            }
            if (string.IsNullOrWhiteSpace(Cols.Str(r, "DESCR_RIGA")))
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, MsgAnalisiNoDescr, rowNumber));
            }
        }

        // Rows without a type add 0 to this set, so they satisfy no mandatory type.
        var presentTypes = rows.Select(r => Cols.IntOr(r, "ID_TIPO_RIGA", 0)).ToHashSet();
        // Each mandatory analysis type of the class that has no row gets one message with the type
        // description appended.
        foreach (var req in conn.Query(
            "SELECT ID_TIPO_RIGA, DESCR_TIPO_RIGA FROM EVA_TIPI_RIGA_EVENTO WHERE ID_CLASSE=@classe AND OBBLIGATORIA='Y'",
            new { classe }, tx).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)))
        {
            if (!presentTypes.Contains(Cols.IntOr(req, "ID_TIPO_RIGA", 0)))
            {
                errors.Add(MsgAnalisiTipoMancante + " " + Cols.Str(req, "DESCR_TIPO_RIGA"));
            }
        }
    }

    /// <summary>Disposition rows: required fields, times, planned date and notification settings.</summary>
    private static void ControllaRigheAttivita(IDbConnection conn, IDbTransaction? tx, int idEvento,
        DateTime? dataEvento, List<string> errors)
    {
        // ISNULL turns missing times and hours into 0, and missing notification flags into empty
        // strings, before the checks run.
        var rows = conn.Query(@"
            SELECT NRO_RIGA, ID_TIPO_ATTIVITA, DESCR_ATTIVITA, DATA_PREVISTA, ID_RESP_ATTIVITA,
                   ISNULL(ORA_PREVISTA,0) AS ORA_PREVISTA, ISNULL(ORARIO_FINE,0) AS ORARIO_FINE, ISNULL(ORE,0) AS ORE,
                   DATA_EFFETTIVA,
                   RTRIM(ISNULL(NOTIFY_RESPONSIBLE,'')) AS N_RESP, RTRIM(ISNULL(NOTIFY_EXECUTOR,'')) AS N_EXEC,
                   RTRIM(ISNULL(NOTIFY_OTHERS,'')) AS N_OTHERS, RTRIM(ISNULL(NOTIFY_INS_USER,'')) AS N_INS,
                   RTRIM(ISNULL(NOTIFY_PER_REFERENCE,'')) AS N_PER, RTRIM(ISNULL(NOTIFY_CLIFOR_REFERENCE,'')) AS N_CLI,
                   RTRIM(ISNULL(NOTIFY_INADVANCE,'')) AS T_ADV, RTRIM(ISNULL(NOTIFY_ONEXECUTION,'')) AS T_EXE,
                   RTRIM(ISNULL(NOTIFY_ONCLOSE,'')) AS T_CLO, RTRIM(ISNULL(NOTIFY_DELAYS,'')) AS T_DEL
            FROM EVA_ATTIVITA WHERE ID_EVENTO=@id ORDER BY NRO_RIGA", new { id = idEvento }, tx)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        if (rows.Count == 0)
        {
            return;
        }

        foreach (var r in rows)
        {
            var dispNumber = Cols.IntOr(r, "NRO_RIGA", 0);
            if ((Cols.Integer(r, "ID_TIPO_ATTIVITA") ?? 0) == 0)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, MsgDispNoTipo, dispNumber));
            }
            if (string.IsNullOrWhiteSpace(Cols.Str(r, "DESCR_ATTIVITA")))
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, MsgDispNoDescr, dispNumber));
            }
            var dataPrevista = Cols.Dt(r, "DATA_PREVISTA");
            if (dataPrevista is null)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, MsgDispNoDataPrev, dispNumber));
            }
            if ((Cols.Integer(r, "ID_RESP_ATTIVITA") ?? 0) == 0)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, MsgDispNoExecutor, dispNumber));
            }
            // Both times default to 0, so a row with no times passes; equal times also pass. For
            // example, a start of 9.5 and an end of 8 fails.
            if ((Cols.Dbl(r, "ORARIO_FINE") ?? 0) < (Cols.Dbl(r, "ORA_PREVISTA") ?? 0))
            {
                errors.Add(MsgOrarioFineMinore);
            }
            // Hours of 0, including hours missing in the database, fail this check.
            if ((Cols.Dbl(r, "ORE") ?? 0) <= 0)
            {
                errors.Add(MsgOreZero);
            }
            // The comparison uses the full DateTime values and runs only when both dates are
            // present.
            if (dataPrevista is not null && dataEvento is not null && dataPrevista < dataEvento)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, MsgDispDataPrevMinore, dispNumber));
            }

            // Notification settings are checked only on dispositions that are still open.
            if (Cols.Dt(r, "DATA_EFFETTIVA") is null)
            {
                // The "others" flag counts as a recipient for any value other than "N" or empty,
                // while the other flags need exactly "Y". A flag holding some other value makes
                // both its "has" and its "no" test false, so neither message is added on its
                // account. For example, N_RESP = "Y" with all four type flags "N" adds the "type
                // not defined" message.
                var hasRecipients = Cols.Str(r, "N_RESP") == "Y" || Cols.Str(r, "N_EXEC") == "Y"
                    || Cols.Str(r, "N_OTHERS") is not ("N" or "")
                    || Cols.Str(r, "N_INS") == "Y" || Cols.Str(r, "N_PER") == "Y" || Cols.Str(r, "N_CLI") == "Y";
                var noRecipients = NotSel(r, "N_RESP") && NotSel(r, "N_EXEC") && NotSel(r, "N_OTHERS")
                    && NotSel(r, "N_INS") && NotSel(r, "N_PER") && NotSel(r, "N_CLI");
                var hasType = Cols.Str(r, "T_ADV") == "Y" || Cols.Str(r, "T_EXE") == "Y"
                    || Cols.Str(r, "T_CLO") == "Y" || Cols.Str(r, "T_DEL") == "Y";
                var noType = NotSel(r, "T_ADV") && NotSel(r, "T_EXE") && NotSel(r, "T_CLO") && NotSel(r, "T_DEL");

                if (hasRecipients && noType)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture, MsgNotifTypeNotDefined, dispNumber));
                }
                if (noRecipients && hasType)
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture, MsgNotifRecipNotSelected, dispNumber));
                }
            }
        }

        // Deliverability messages go after all per-row messages and share the same list and
        // transaction.
        NotificationDeliverabilityValidator.AppendForEvento(conn, idEvento, errors, tx);
    }

    /// <summary>
    /// Treats null, "N" and empty as not selected.
    /// </summary>
    private static bool NotSel(IDictionary<string, object> d, string key) =>
        Cols.Str(d, key) is null or "N" or "";

    private static void ControllaRigheCosto(IDbConnection conn, IDbTransaction? tx, int idEvento,
        List<string> errors)
    {
        var rows = conn.Query(
            "SELECT ID_TIPO_COSTO, ISNULL(PREZZO,0) AS PREZZO FROM EVA_COSTI WHERE ID_EVENTO=@id",
            new { id = idEvento }, tx).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        if (rows.Count == 0)
        {
            return;
        }

        // At most one message is added for a missing type and one for a zero price, however many
        // rows fail.
        if (rows.Any(c => (Cols.Integer(c, "ID_TIPO_COSTO") ?? 0) == 0))
        {
            errors.Add(MsgCostoNoTipo);
        }
        if (rows.Any(c => (Cols.Dbl(c, "PREZZO") ?? 0) == 0))
        {
            errors.Add(MsgCostoZeroPrice);
        }
    }

    private static void ControllaRigheDocumento(IDbConnection conn, IDbTransaction? tx, int idEvento,
        List<string> errors)
    {
        // Counts the documents of this evento with origin 14 whose description is null or only
        // spaces; any count above zero adds a single message.
        var missing = conn.ExecuteScalar<int>(@"
            SELECT COUNT(*) FROM DOC_ALTRI_FILE
            WHERE ID_ORIGINE=14 AND ID_EVENTO=@id AND (DESCRIZIONE IS NULL OR LTRIM(RTRIM(DESCRIZIONE))='')",
            new { id = idEvento }, tx);
        if (missing > 0)
        {
            errors.Add(MsgDocNoDescr);
        }
    }

    /// <summary>Custom-data fields of the evento that lack a value: those flagged mandatory,
    /// and those configured as required on closing.</summary>
    private static void CustomDataChecks(IDbConnection conn, IDbTransaction? tx, Testata t,
        IReadOnlyList<CdataSection>? eventoCdata, List<string> errors)
    {
        // Without custom-data sections from the caller, no custom-data check runs at all.
        if (eventoCdata is null)
        {
            return;
        }
        var fields = eventoCdata.SelectMany(s => s.Fields).ToList();
        if (fields.Count == 0)
        {
            return;
        }

        foreach (var f in fields)
        {
            if (f.Mandatory && string.IsNullOrWhiteSpace(f.Value))
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture,
                    MsgFieldMustBeSpecified, (f.Name ?? "").Trim()));
            }
        }

        // Workflow type "C" skips the closing-required check.
        if (t.WorkflowType == "C")
        {
            return;
        }

        var ids = fields.Select(f => f.Id).ToList();
        // Closing flags are read from the database by field id. A null flag counts as "N" and
        // trailing spaces are trimmed before comparing with "Y".
        var requiredIds = conn.Query<int>(
            "SELECT ID_CDATA_FLD FROM CDATA_FIELDS WHERE ID_CDATA_FLD IN @ids AND RTRIM(ISNULL(CHIUSURA,'N'))='Y'",
            new { ids }, tx).ToHashSet();

        foreach (var f in fields)
        {
            if (requiredIds.Contains(f.Id) && string.IsNullOrWhiteSpace(f.Value))
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture,
                    MsgFieldMustBeSpecified, f.Name ?? ""));
            }
        }
    }

    private static Testata? LoadTestata(IDbConnection conn, int idEvento, IDbTransaction? tx)
    {
        // The LEFT JOIN keeps the evento when its type row is missing, and the cost flag then
        // falls back to "N". The state is read without ISNULL and becomes 0 through IntOr.
        var r = conn.QueryFirstOrDefault(@"
            SELECT ISNULL(e.ID_TIPOLOGIA,0) AS TIPOLOGIA, e.DATA_EVENTO AS DATA_EVENTO, ISNULL(e.ID_UTENTE_RESP,0) AS RESP,
                   e.ID_STATO_EVENTO AS STATO, RTRIM(ISNULL(e.WORKFLOW_TYPE,'N')) AS WT,
                   ISNULL(e.ID_TEMPLATE_EVENTO,0) AS TEMPLATE, ISNULL(e.ID_CLASSE,0) AS CLASSE,
                   ISNULL(e.COSTO_TOTALE,0) AS COSTO_TOTALE, RTRIM(ISNULL(t.COSTO_OBBLIGATORIO,'N')) AS OBB
            FROM EVA_TESTATA_EVENTO e
              LEFT JOIN EVA_TIPOLOGIE_EVENTO t ON t.ID_TIPOLOGIA = e.ID_TIPOLOGIA
            WHERE e.ID_EVENTO=@id", new { id = idEvento }, tx);
        if (r is null)
        {
            return null;
        }
        var d = DapperExtensions.AsDict((IDictionary<string, object>)r);
        // The arguments follow the record's positional order, and the cost flag is true only for
        // an exact "Y" after trimming.
        return new Testata(
            Cols.IntOr(d, "TIPOLOGIA", 0), Cols.Dt(d, "DATA_EVENTO"), Cols.IntOr(d, "RESP", 0),
            Cols.IntOr(d, "STATO", 0), Cols.Str(d, "WT") ?? "N", Cols.IntOr(d, "TEMPLATE", 0),
            Cols.IntOr(d, "CLASSE", 0), Cols.Dbl(d, "COSTO_TOTALE") ?? 0, (Cols.Str(d, "OBB") ?? "N") == "Y");
    }
}
