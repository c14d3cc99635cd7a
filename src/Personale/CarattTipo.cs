namespace Syrilio.Personale;

/// <summary>Tipo caratterizzazione</summary>
public sealed record CarattTipo(
    int Id,
    string Descr,
    string? Gruppo
);

/// <summary>Caratterizzazione</summary>
public sealed record Caratterizzazione(
    int Id,
    int IdTipoCaratt,
    string Descr,
    string? Gruppo
);
