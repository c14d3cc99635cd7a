/*
 * Holds the inputs for creating a project; every field is nullable, and the account and article
 * ids default to null.
 */
using System;

namespace Syrilio.Progetti;

public sealed record ProgettoCreateForm(
    string? DescrProgetto,
    int? IdTipoProgetto,
    int? IdTipoPriorita,
    int? IdResponsabile,
    DateTime? DataInizio,
    int? IdProgettoPadre,
    int? IdConto = null,
    int? IdArticolo = null
);
