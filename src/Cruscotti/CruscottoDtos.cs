namespace Syrilio.Cruscotti
{
    /// <summary>Riga di <c>sp_cruscotti_select_comandi</c>.</summary>
    public sealed record CruscottoCommandDto(int Id, string Descr);

    /// <summary>Riga di <c>sp_cruscotti_select_utenti</c> (la maschera non usa <c>PrfLiv</c>).</summary>
    public sealed record CruscottoUserDto(int Id, string Cod, string Descr, string Reparto);

    /// <summary>Form di anteprima: codice della query del cruscotto.</summary>
    public sealed record CruscottoPreviewForm(string CodiceQuery);
}
