/*
 * Decides which staff ids a calendar item is listed under, and turns Dapper rows into items with
 * unique keys. Resolve works only on ids: a local list keeps priority order and removes repeats.
 * PerMember maps each row through a function supplied by the caller, makes the key depend on the
 * employee executor, and then removes repeated keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Which staff each event/activity appears under: the executor first, and the responsible
/// only when there is no executor or under copiaResp.
/// </summary>
public static class ExecutorResources
{
    /// <summary>
    /// Resources an event belongs under, in priority order and deduplicated.
    /// <paramref name="visibleUsers"/> is the observer's scope: a user outside it is skipped.
    /// The <c>{null}</c> sentinel is returned only for an unscoped observer when nobody was taken.
    /// </summary>
    public static IEnumerable<int?> Resolve(int? executorUser, int? responsibleUser, bool copiaResp,
        IReadOnlyCollection<int> visibleUsers)
    {
        // The list keeps priority order and also serves as the duplicate check. It holds at most
        // two ids, so a linear Contains is enough.
        var emitted = new List<int?>();
        bool Take(int? user)
        {
            if (user is null || emitted.Contains(user)) return false;
            // An empty scope means the observer is unscoped, and every non-null user is accepted.
            if (visibleUsers.Count > 0 && !visibleUsers.Contains(user.Value)) return false;
            emitted.Add(user);
            return true;
        }

        Take(executorUser);
        // With executor 7 and responsible 9: copiaResp false gives [7], copiaResp true gives [7,
        // 9], and a null executor gives [9]. If both ids are 7, the result is [7] once.
        if (copiaResp || executorUser is null) Take(responsibleUser);
        // For a scoped observer, an item with nobody visible yields an empty sequence, so it is
        // listed under no one.
        if (emitted.Count == 0 && visibleUsers.Count == 0) emitted.Add(null);
        return emitted;
    }

    /// <summary>
    /// Maps each row once with its user executor, suffixes the key with the employee executor,
    /// and drops the items whose key is already there.
    /// </summary>
    public static IEnumerable<Impegno> PerMember(IEnumerable<object> rows,
        Func<IDictionary<string, object?>, int?, Impegno> map)
    {
        // Dapper rows arrive as dynamic; normalise them to a dictionary.
        IDictionary<string, object?> Row(dynamic row) => ((IDictionary<string, object?>)row).AsDict();
        var mapped = rows.Select(r => Row(r))
            .Select(r =>
            {
                // The mapper receives the user executor, which can be null, as the resource.
                var item = map(r, Cols.Integer(r, "ID_UTENTE_ESECUTORE"));
                var dip = Cols.Integer(r, "ID_DIPENDENTE_ESECUTORE");
                // A key "A" with employee 3 becomes "A:dip:3". With no employee it becomes
                // "A:dip:none".
                return item with { Key = item.Key + ":dip:" + (dip?.ToString() ?? "none") };
            });
        // DistinctBy keeps the first row, in input order, for each key.
        return mapped.DistinctBy(i => i.Key);
    }
}
