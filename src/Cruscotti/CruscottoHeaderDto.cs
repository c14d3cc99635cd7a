/*
 * Header summary record of a dashboard, filled field by field from a CruscottoDetail through From.
 */
namespace Syrilio.Cruscotti;

public sealed record CruscottoHeaderDto(
    int Id, string Titolo, string Descr, string Gruppo, int Tipo, int ViewType, bool IsShowChart)
{
    public static CruscottoHeaderDto From(CruscottoDetail d)
        => new(d.Id, d.Titolo, d.Descr, d.Gruppo, d.Tipo, d.ViewType, d.IsShowChart);
}
