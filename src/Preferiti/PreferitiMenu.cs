namespace Syrilio.Preferiti;

/// <summary>Aggregato del menu Preferiti + flag autorizzativo per la gestione dei preferiti aziendali.</summary>
public sealed record PreferitiMenu(
    PreferitiGruppo Recenti,
    PreferitiGruppo Personali,
    PreferitiGruppo? Aziendali,
    PreferitiFiltri? Filtri,
    bool CanManageAziendali);
