/*
 * Groups flat record rows by application id into one view, keeping applications in first-seen
 * order and turning each record into a display row with trimmed ids and a converted color.
 */
using Syrilio.Common;

namespace Syrilio.QappData;

public static class QappDataViews
{
    public static QappDataView Group(IEnumerable<QappDataRecordRow> rows)
    {
        var groups = new List<(QappDataRecordRow Meta, List<QappDataRow> Items)>();
        // Both collections share each item list, so adding a row through the dictionary also fills
        // the ordered groups.
        var map = new Dictionary<int, List<QappDataRow>>();

        foreach (QappDataRecordRow r in rows)
        {
            if (!map.TryGetValue(r.IdApplicazione, out List<QappDataRow>? items))
            {
                items = [];
                map.Add(r.IdApplicazione, items);
                // Only an application's first record supplies its name and icon flag; later
                // records only add items.
                groups.Add((r, items));
            }

            // A blank or whitespace-only style id ends up as null.
            string? styleId = r.StyleId?.Trim();
            items.Add(new QappDataRow(
                r.Guid.Trim(),
                r.Date,
                r.Description,
                r.Detail,
                string.IsNullOrEmpty(styleId) ? null : styleId,
                ColorUtil.PlainRgbToHexOrNull(r.Color),
                r.HasStyleIcon));
        }

        if (groups.Count == 0)
        {
            return QappDataView.Empty;
        }

        return new QappDataView(
            groups.Select(g => new QappDataApp(
                g.Meta.IdApplicazione,
                g.Meta.QappName,
                g.Meta.HasAppIcon,
                g.Items)).ToList());
    }
}
