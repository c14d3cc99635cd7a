/*
 * Validates and saves a record's custom field values inside one transaction, then can copy them
 * into history. Incoming values are first filtered to writable definitions. They are then compared
 * with the live stored values to find fields to skip and to decide whether anything changed, and
 * finally converted to typed storage values. All validation errors are gathered before any write.
 * Deletes run before upserts, and the history copy runs last, so it reads the values just written.
 * Template records (isModello) relax the mandatory and read-only rules and never write history.
 */
using System.Data;
using System.Globalization;
using Syrilio.Common;

namespace Syrilio.Cdata;

/// <summary>Salvataggio dei dati personalizzati di un record: validazione, scrittura/cancellazione
/// dei valori e storico (se abilitato).</summary>
public sealed class CdataWriteService
{
    private readonly CdataWriteRepository _repo;
    private readonly CdataHistoryRepository _history;

    public const int FloatMaxIntDigits = 15;
    public const int FloatScale = 4;
    /// <summary>
    /// 10^15, so an accepted value has at most FloatMaxIntDigits (15) integer digits:
    /// 999,999,999,999,999.5 passes while 1,000,000,000,000,000 is rejected.
    /// </summary>
    private const decimal FloatMaxExclusive = 1_000_000_000_000_000m;

    public CdataWriteService(CdataWriteRepository repo, CdataHistoryRepository history)
    {
        _repo = repo;
        _history = history;
    }

    /// <summary>
    /// Owns its connection and transaction: Commit runs only if the inner Save returns, so a
    /// validation exception leaves the transaction uncommitted when it is disposed.
    /// </summary>
    public void Save(int kordApp, int recordId, IReadOnlyList<CdataValueIn> values,
        IReadOnlySet<int> editableFieldIds, int userId, bool isModello = false)
    {
        var (conn, tx) = _repo.OpenTransaction();
        using (conn)
        using (tx)
        {
            Save(kordApp, recordId, values, editableFieldIds, userId, conn, tx, isModello);
            tx.Commit();
        }
    }

    /// <summary>
    /// Never commits, so callers that pass their own transaction decide when to commit.
    /// </summary>
    public void Save(int kordApp, int recordId, IReadOnlyList<CdataValueIn> values,
        IReadOnlySet<int> editableFieldIds, int userId, IDbConnection conn, IDbTransaction tx, bool isModello = false)
    {
        var defs = _repo.LoadDefs(kordApp, conn, tx);

        // i calcolati passano sempre; gli altri solo se modificabili (read-only ammessi sul modello)
        bool IsWritable(CdataDef def) =>
            def.Computed || editableFieldIds.Contains(def.FieldId) && (!def.ReadOnly || isModello);

        // A value whose FieldId has no definition for this kordApp, or whose field is not
        // writable, is dropped silently here and never validated.
        var incoming = new List<(CdataValueIn In, CdataDef Def)>();
        foreach (var value in values)
        {
            if (defs.TryGetValue(value.FieldId, out var def) && IsWritable(def))
                incoming.Add((value, def));
        }

        var live = _repo.ReadLiveCanonValues(recordId,
            incoming.ConvertAll(s => (s.Def.FieldId, s.Def.Type)), conn, tx, isModello);

        // Only values that carry a Prior take part. Field ids returned here get no upsert or
        // delete below, although an empty mandatory field still reports an error.
        var unchanged = CdataLostUpdate.Evaluate(
            incoming.FindAll(s => s.In.Prior != null)
                .ConvertAll(s => (s.Def, s.In.Value, s.In.Prior)),
            live);

        // Computed and skipped fields are left out, so hasChanges reflects only ordinary values,
        // and it alone among the inputs decides whether history is written.
        bool hasChanges = CdataChange.HasChanges(live,
            incoming.FindAll(s => !s.Def.Computed && !unchanged.Contains(s.Def.FieldId))
                .ConvertAll(s => (s.Def.FieldId, s.Def.Type, s.In.Value)));

        var errors = new List<(string, string)>();
        var upserts = new List<(int FieldId, string Table, object Value)>();
        var deletes = new List<(int FieldId, string Table)>();

        // Errors are collected rather than thrown, so the caller gets every invalid field in one
        // ValidationMany exception.
        foreach (var (input, def) in incoming)
        {
            bool skip = unchanged.Contains(input.FieldId);
            if (def.Computed)
            {
                if (skip) continue;
                string table = CdataTypeExtensions.ValueTable(def.Type);
                string text = (input.Value ?? string.Empty).Trim();
                // Computed fields have no mandatory check: an empty value simply deletes the
                // stored one.
                if (text.Length == 0)
                {
                    deletes.Add((input.FieldId, table));
                }
                else
                {
                    try
                    {
                        upserts.Add((input.FieldId, table, ParseComputed(def, text)));
                    }
                    catch (ApiException ex)
                    {
                        errors.Add((ex.Field ?? input.FieldId.ToString(), ex.Message));
                    }
                }
            }
            else
            {
                string text = (input.Value ?? string.Empty).Trim();
                string table = CdataTypeExtensions.ValueTable(def.Type);
                if (text.Length == 0)
                {
                    // Mandatory is enforced even for skipped fields. On a template, an empty
                    // mandatory field is deleted instead.
                    if (def.Mandatory && !isModello)
                        errors.Add((input.FieldId.ToString(), MandatoryMessage(def)));
                    else if (!skip)
                        deletes.Add((input.FieldId, table));
                }
                else if (!skip)
                {
                    try
                    {
                        upserts.Add((input.FieldId, table, ToStored(def, text)));
                    }
                    catch (ApiException ex)
                    {
                        errors.Add((ex.Field ?? input.FieldId.ToString(), ex.Message));
                    }
                }
            }
        }

        // Throwing here, before the first Delete or Upsert, means a validation failure writes
        // nothing.
        if (errors.Count > 0)
            throw ApiException.ValidationMany(errors);

        foreach (var (fieldId, table) in deletes)
            _repo.Delete(recordId, fieldId, table, conn, tx, isModello);
        foreach (var (fieldId, table, value) in upserts)
            _repo.Upsert(recordId, fieldId, table, value, conn, tx, isModello);

        // InsertHeader returns the id that CopyLiveValues uses to attach the snapshot of the
        // values now stored.
        if (!isModello && hasChanges && _history.IsEnabled(kordApp, conn, tx))
        {
            int historyId = _history.InsertHeader(kordApp, recordId, userId, conn, tx);
            _history.CopyLiveValues(recordId, historyId, conn, tx);
        }
    }

    private static string MandatoryMessage(CdataDef def) =>
        !string.IsNullOrWhiteSpace(def.Name)
            ? "Il dato personalizzato \"" + def.Name.Trim() + "\" è obbligatorio"
            : "Campo obbligatorio";

    private static string FieldMessage(CdataDef def, string text) =>
        !string.IsNullOrWhiteSpace(def.Name)
            ? "\"" + def.Name.Trim() + "\": " + text
            : text;

    /// <summary>
    /// Boolean becomes "Y" only for "true" in any letter case, and "N" for anything else. Integer
    /// becomes an int, Float a decimal and Date a DateTime. Every other type keeps the trimmed
    /// text.
    /// </summary>
    public static object ToStored(CdataDef def, string raw) => def.Type switch
    {
        CdataType.Boolean => string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
        CdataType.Integer => ParseInt(def, raw),
        CdataType.Float => ParseDecimal(def, raw),
        CdataType.Date => ParseDate(def, raw),
        _ => raw,
    };

    private static object ParseComputed(CdataDef def, string raw)
    {
        // Commas become dots before invariant parsing, so "12,5" and "12.5" both give 12.5. Unlike
        // ParseDecimal, no Min/Max check follows.
        if (!decimal.TryParse(raw.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d))
            throw ApiException.Validation(def.FieldId.ToString(), FieldMessage(def, "valore calcolato non valido"));
        if (Math.Abs(d) >= FloatMaxExclusive)
            throw ApiException.Validation(def.FieldId.ToString(), FieldMessage(def, "valore calcolato troppo grande"));
        // Rounds to 4 decimals with halves away from zero: 2.00005 becomes 2.0001.
        return Math.Round(d, FloatScale, MidpointRounding.AwayFromZero);
    }

    private static object ParseInt(CdataDef def, string raw)
    {
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            throw ApiException.Validation(def.FieldId.ToString(), FieldMessage(def, "numero intero non valido"));
        CheckRange(def, i);
        return i;
    }

    private static object ParseDecimal(CdataDef def, string raw)
    {
        if (!decimal.TryParse(raw.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d))
            throw ApiException.Validation(def.FieldId.ToString(), FieldMessage(def, "numero non valido"));
        if (Math.Abs(d) >= FloatMaxExclusive)
            throw ApiException.Validation(def.FieldId.ToString(),
                FieldMessage(def, $"valore troppo grande (max {FloatMaxIntDigits} cifre intere)"));
        // The range check uses the rounded value as a double, so with Max = 10 the input
        // "10.00004" rounds to 10.0000 and passes.
        d = Math.Round(d, FloatScale, MidpointRounding.AwayFromZero);
        CheckRange(def, (double)d);
        return d;
    }

    private static object ParseDate(CdataDef def, string raw)
    {
        try
        {
            // Every parse failure maps to the same "data non valida" error. A valid date is stored
            // at midnight.
            var date = DateOnly.Parse(raw, CultureInfo.InvariantCulture);
            return date.ToDateTime(TimeOnly.MinValue);
        }
        catch (Exception)
        {
            throw ApiException.Validation(def.FieldId.ToString(), FieldMessage(def, "data non valida"));
        }
    }

    /// <summary>
    /// Min and Max are optional, inclusive bounds. Min is checked first, so at most one range error
    /// is reported per field.
    /// </summary>
    private static void CheckRange(CdataDef def, double v)
    {
        if (def.Min.HasValue && v < def.Min.Value)
            throw ApiException.Validation(def.FieldId.ToString(),
                FieldMessage(def, "valore minimo " + def.Min.Value.ToString(CultureInfo.InvariantCulture)));
        if (def.Max.HasValue && v > def.Max.Value)
            throw ApiException.Validation(def.FieldId.ToString(),
                FieldMessage(def, "valore massimo " + def.Max.Value.ToString(CultureInfo.InvariantCulture)));
    }
}
