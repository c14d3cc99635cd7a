/*
 * Record of seven header fields, filled by From, which copies each same-named field from a
 * CruscottoDetail unchanged.
 */
namespace Syrilio.Cruscotti;

public sealed record CruscottoHeaderDto(
    int Id,
    string Titolo,
    string Descr,
    string Gruppo,
    int Tipo,
    int ViewType,
    bool IsShowChart)
{
    public static CruscottoHeaderDto From(CruscottoDetail d) => new(d.Id, d.Titolo, d.Descr, d.Gruppo, d.Tipo, d.ViewType, d.IsShowChart);
}
