using System.Globalization;

namespace Syrilio.Progetti;

/// <summary>
/// The common values of a mass edit of activities: every non-null field replaces the activity's
/// own value, a null field leaves it as it is. IdProgetto moves the activities to that project.
/// </summary>
public sealed record AttivitaMassTemplate(
    int? IdProgetto = null, int? IdTipoAttivita = null, string? DescrAttivita = null, DateTime? Data = null,
    decimal? Ore = null, decimal? CostoOrario = null, int? IdDipendente = null, int? IdFase = null,
    double? OraInizio = null, double? OraFine = null, bool? Programmata = null, bool? BloccoOre = null);

/// <summary>Mass edit of activities: the template laid over each stored activity.</summary>
public static class AttivitaMassModify
{
    /// <summary>
    /// The stored form with the template's non-null fields applied. <paramref name="targetIdProgetto"/>
    /// is the project to move the activity to, null when it stays in <paramref name="idProgetto"/>.
    /// </summary>
    public static ProgettoAttivitaForm Merge(ProgettoAttivitaForm form, AttivitaMassTemplate t, int idProgetto,
        out int? targetIdProgetto)
    {
        targetIdProgetto = t.IdProgetto is int p && p != idProgetto ? p : null;
        return form with
        {
            IdTipoAttivita = t.IdTipoAttivita ?? form.IdTipoAttivita,
            DescrAttivita = t.DescrAttivita ?? form.DescrAttivita,
            Data = t.Data ?? form.Data,
            Ore = t.Ore ?? form.Ore,
            CostoOrario = t.CostoOrario ?? form.CostoOrario,
            IdDipendente = t.IdDipendente ?? form.IdDipendente,
            IdFase = t.IdFase ?? form.IdFase,
            OraInizio = t.OraInizio ?? form.OraInizio,
            OraFine = t.OraFine ?? form.OraFine,
            Programmata = t.Programmata ?? form.Programmata,
            BloccoOre = t.BloccoOre ?? form.BloccoOre,
        };
    }
}

/// <summary>Mass duplicate of activities over a range of days, without database access.</summary>
public static class AttivitaMassDuplicate
{
    /// <summary>Every day from <paramref name="from"/> to <paramref name="to"/> included, less the excluded weekend days.</summary>
    public static List<DateTime> ExpandDates(DateTime from, DateTime to, bool escludiSab, bool escludiDom)
    {
        var days = new List<DateTime>();
        for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
        {
            if (escludiSab && d.DayOfWeek == DayOfWeek.Saturday) continue;
            if (escludiDom && d.DayOfWeek == DayOfWeek.Sunday) continue;
            days.Add(d);
        }
        return days;
    }

    /// <summary>
    /// One copy of each source for each day, in source order. A copy falling on a day its phase is
    /// closed, not yet started (no start date or a later one) or already ended is an error line
    /// instead. A copy after <paramref name="today"/> is programmed.
    /// </summary>
    public static (List<DuplicatePlanItem> Plan, List<string> Errors) BuildPlan(
        IReadOnlyList<DuplicateSource> sources, IReadOnlyList<DateTime> dates, DateTime today)
    {
        var plan = new List<DuplicatePlanItem>();
        var errors = new List<string>();
        foreach (var s in sources)
        {
            foreach (var d in dates)
            {
                if (s.Chiusa || s.DataInizioFase is null || d.Date < s.DataInizioFase.Value.Date
                    || (s.DataFineFase is DateTime fine && d.Date > fine.Date))
                {
                    errors.Add($"{s.Descr} ({s.DipDescr}) - {d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}\r\n");
                    continue;
                }
                plan.Add(new DuplicatePlanItem(s.SourceId, d.Date, d.Date > today.Date));
            }
        }
        return (plan, errors);
    }

    /// <summary>The hours the plan adds for each employee on each day.</summary>
    public static Dictionary<(int, DateTime), decimal> PlannedOrePerDipDay(
        IReadOnlyList<DuplicatePlanItem> plan, IReadOnlyList<DuplicateSource> sources)
    {
        var byId = new Dictionary<int, DuplicateSource>();
        foreach (var s in sources) byId[s.SourceId] = s;
        var totals = new Dictionary<(int, DateTime), decimal>();
        foreach (var item in plan)
        {
            var s = byId[item.SourceId];
            var key = (s.IdDipendente, item.TargetDate.Date);
            totals[key] = totals.GetValueOrDefault(key) + s.Ore;
        }
        return totals;
    }
}
