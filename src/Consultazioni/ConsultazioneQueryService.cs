using System.Data;
using Dapper;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Cruscotti;

namespace Syrilio.Consultazioni;

/// <summary>
/// Costruisce ed esegue la selezione dinamica di una consultazione o di un cruscotto,
/// producendo righe come dizionari omogenei.
///
/// Aspetto chiave: i gruppi di campi C-data hanno colonne per-campo, note solo a runtime.
/// Vedi <c>ConsultazioneSqlBuilder</c>.
/// </summary>
public class ConsultazioneQueryService
{
    /// <summary>
    /// Applied as CommandTimeout, in seconds, to every consultation query.
    /// </summary>
    public const int QueryTimeoutSeconds = 120;

    private readonly IDbConnectionFactory _db;
    private readonly ConsultazioneMetadataRepository _meta;
    private readonly VisibilityContextFactory _visibility;

    public ConsultazioneQueryService(IDbConnectionFactory db, ConsultazioneMetadataRepository meta,
        VisibilityContextFactory visibility)
    {
        _db = db;
        _meta = meta;
        _visibility = visibility;
    }

    /// <summary>
    /// Esegue la selezione e la post-elabora. <paramref name="seeAll"/> e <paramref name="pick"/>
    /// sono passati al costruttore della selezione.
    /// </summary>
    public virtual ConsultazioneResult Run(ConsultazioneDescriptor descriptor, ConsultazioneRequest request,
        int userId, bool hasDatiP, bool seeAll = false, ConsultazionePickPreset? pick = null)
    {
        var tab = (descriptor.FindTab(request.TabId)
            ?? throw ApiException.Validation("tabId", $"Scheda non riconosciuta: {request.TabId}"))
            .ForRequest(request);
        var cdataIds = request.CdataFieldIdsOrEmpty; // i campi C-data scelti esplicitamente

        // Gruppi C-data della scheda: ognuno ha le sue colonne per campo.
        var cdataSources = new List<CdataColumnSelection>();
        // Groups are collected only when the request names C-data fields, so when nothing is
        // chosen the metadata is never read.
        if (cdataIds.Count > 0)
        {
            if (tab.SupportsCdata)
                AddCdataSource(_meta.CdataFields(descriptor.Kord, userId, hasDatiP), descriptor.Kord,
                    tab.RecordIdExpression, cdataIds, cdataSources);
            // Extra C-data sources are scanned even when the tab itself has no C-data support,
            // each with its own record id expression.
            foreach (var extra in tab.AdditionalCdataSources ?? [])
                AddCdataSource(_meta.CdataFields(extra.Kord, userId, hasDatiP), extra.Kord,
                    extra.RecordIdExpression, cdataIds, cdataSources);
        }

        var refCdata = request.Riferimenti is { Show: true, TipoId: { } tipoId }
            ? _meta.RefCdataFields(tipoId)
            : new List<RefCdataFieldMeta>();

        using var connection = _db.Create();
        // The connection is opened before Build because the visibility context created from it
        // runs queries while the SQL is being built.
        connection.Open(); // il lettore dei requisiti di visibilità interroga il database
        var built = ConsultazioneSqlBuilder.Build(descriptor, request,
            Array.Empty<CdataFieldMeta>(), refCdata, userId, seeAll, _visibility.Create(connection),
            cdataSources, pick);
        using var command = connection.CreateCommand();
        command.CommandText = built.Sql;
        command.CommandTimeout = QueryTimeoutSeconds;
        foreach (var (name, value) in built.Parameters)
        {
            var p = command.CreateParameter();
            p.ParameterName = "@" + name;
            // A null parameter value is sent as DBNull.Value; a parameter whose Value is null is
            // treated as having no value at all.
            p.Value = value ?? DBNull.Value;
            command.Parameters.Add(p);
        }
        using var reader = command.ExecuteReader();

        var names = new string[reader.FieldCount];
        for (int i = 0; i < reader.FieldCount; i++) names[i] = reader.GetName(i);
        // Duplicate column names from the SELECT are made distinct before they key the type map
        // and the row dictionaries; without this, a later column with the same name would
        // overwrite an earlier one.
        var names2 = CruscottoQueryService.DedupeColumnNames(names);
        var typeMap = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < reader.FieldCount; i++)
            typeMap[names2[i]] = CruscottoQueryService.MapType(reader.GetFieldType(i));

        var columns = new List<ConsultazioneColumn>(reader.FieldCount);
        var added = new HashSet<string>(StringComparer.Ordinal);
        foreach (var colSpec in ConsultazioneColumnOrder.Apply(descriptor.Module, tab.Id, tab.Columns))
        {
            // A tab column that the query did not return is dropped rather than sent with no type,
            // so the tab's column list may name more columns than the SQL produces.
            if (!typeMap.TryGetValue(colSpec.Name, out var tipo)) continue;
            columns.Add(new ConsultazioneColumn(colSpec.Name, tipo,
                ConsultazioneColumnOrder.Caption(descriptor.Module, tab.Id, colSpec.Name, colSpec.Caption),
                colSpec.Width, colSpec.Alignment, colSpec.Visible, colSpec.Cell
                ?? ConsultazioneEsito.DefaultCell(tab.Id, colSpec.Name),
                colSpec.Format, colSpec.Style, colSpec.CellAlign, colSpec.Key, colSpec.Dettaglio));
            added.Add(colSpec.Name);
        }
        // Colonne per-campo dei campi C-data scelti, dopo quelle della scheda (un blocco per campo).
        foreach (var sel in cdataSources)
        {
            var name = sel.OutputName;
            // A C-data column is added only if the query actually returned it and no earlier
            // column already used that output name.
            if (added.Contains(name) || !typeMap.ContainsKey(name)) continue;
            added.Add(name);
            columns.Add(new ConsultazioneColumn(name, typeMap[name], sel.Caption, 160, null, true, null));
        }
        // Names are walked in reader order, so reference value and description columns keep the
        // order the SQL gives them.
        foreach (var a in names2) // coppie valore/descrizione di un campo di riferimento
        {
            if (added.Contains(a) || !RefAliasCaptions.TryGetValue(a, out var cap)) continue;
            added.Add(a);
            columns.Add(new ConsultazioneColumn(a, typeMap[a], cap, 180, null, true, null));
        }
        // Riferimenti specifici scelti (select pivot per-campo): come i campi C-data.
        foreach (var rf in refCdata)
        {
            var target = RefColumnSql.OutputName(rf);
            if (added.Contains(target) || !typeMap.ContainsKey(target)) continue;
            added.Add(target);
            columns.Add(new ConsultazioneColumn(target, typeMap[target], rf.Name.Trim(), 160, null, true, null));
        }
        // Le colonne restanti della selezione, nascoste.
        foreach (var n in names2)
        {
            // Every selected column that no earlier step placed is added here, so each reader
            // column appears exactly once in the result; HashSet.Add returns false for names
            // already taken.
            if (!added.Add(n)) continue;
            columns.Add(new ConsultazioneColumn(n, typeMap[n], Humanise(n), null, null, false,
                ConsultazioneEsito.DefaultCell(tab.Id, n)));
        }

        var rows = new List<Dictionary<string, object?>>();
        while (reader.Read())
        {
            var d = new Dictionary<string, object?>(reader.FieldCount, StringComparer.Ordinal);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var v = reader.GetValue(i);
                // DBNull becomes null so that callers and post-processing see one consistent empty
                // value.
                d[names2[i]] = v is DBNull ? null : v;
            }
            rows.Add(d);
        }

        // Post-processing receives the full row list together with the request and may return a
        // different list; the columns are still the ones built above.
        IReadOnlyList<Dictionary<string, object?>> finalRows = tab.PostProcess is { } post
            ? post(rows, request)
            : rows;

        return new ConsultazioneResult(columns, finalRows);
    }

    private static readonly Dictionary<string, string> RefAliasCaptions = new(StringComparer.Ordinal)
    {
        ["REF_NAME"] = "Tipo riferimento",
        ["REF_VALUE"] = "Riferimento",
        ["CONTACT"] = "Contatto",
    };

    /// <summary>
    /// Aggiunge alla selezione le colonne per-campo dei campi C-data scelti di un gruppo
    /// (<c>kord</c>).
    /// </summary>
    private static void AddCdataSource(IReadOnlyList<CdataFieldMeta> available, int kord,
        string recordIdExpression, IReadOnlyList<int> wanted, ICollection<CdataColumnSelection> destination)
    {
        // Fields come out in the order of the available metadata, not in the order of the
        // requested ids; an id that no metadata entry matches is ignored.
        foreach (var field in available.Where(f => wanted.Contains(f.Id)))
        {
            var label = CdataColumnSql.Label(field);
            var output = CdataColumnSql.OutputName(field);
            destination.Add(new CdataColumnSelection(field, kord, recordIdExpression, output, label));
        }
    }

    /// <summary>
    /// Intestazione di fallback di una colonna: i caratteri di sottolineatura diventano spazi,
    /// il testo va in minuscolo con la maiuscola iniziale.
    /// </summary>
    private static string Humanise(string name)
    {
        var s = name.Replace('_', ' ').ToLowerInvariant();
        // An empty name is returned unchanged, which avoids indexing s[0]. Example:
        // "DATA_APERTURA" becomes "Data apertura".
        return s.Length == 0 ? name : char.ToUpperInvariant(s[0]) + s[1..];
    }
}
