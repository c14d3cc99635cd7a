/*
 * Decides which fields of a fase edit may change and normalises the submitted form. ResolveCollect
 * rejects a percentage outside 0–100, derives the normalised form through ApplySideEffects, builds
 * a state for the prior values and one for the normalised values, and checks each changed field
 * with CanEdit against both, collecting locked-field errors keyed by JSON name. Resolve wraps it
 * and throws the first error.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

public static partial class FaseEditRules
{
    /// <summary>
    /// Rules run in sequence and each later one overrides the earlier result, so their order
    /// matters; only the two early returns are final. Example: Perc 100, Manuale "N",
    /// PercAvanzamento is locked by the 100 rule, reopened by the next, then locked again by the
    /// manual-mode rule, so false.
    /// </summary>
    public static bool CanEdit(FaseEditField field, FaseEditState s, FaseEditContext ctx)
    {
        if (s.IsDefault && field is FaseEditField.DescrFase
                or FaseEditField.IdResponsabile or FaseEditField.Notifica or FaseEditField.VisualizzaGantt
                or FaseEditField.Sospesa or FaseEditField.IdTipoFase)
        {
            return false;
        }

        // Returning here keeps RicaviPrevisti locked without the revenue gate, even where the
        // MoneyAt100 rule below would reopen it.
        if (field == FaseEditField.RicaviPrevisti && !ctx.RicaviGate)
        {
            return false;
        }

        bool edita = true;
        if (field is FaseEditField.DataInizio or FaseEditField.DataFine
            && !s.HasResponsabile)
        {
            edita = false;
        }

        if (field == FaseEditField.PercAvanzamento && !s.HasDataInizio)
        {
            edita = false;
        }

        if (field == FaseEditField.DataInizio && s.HasDataFine)
        {
            edita = false;
        }

        if (field == FaseEditField.DataFine && s.Riesame != "C")
        {
            edita = false;
        }

        // At 100 percent everything is locked first; the next two rules reopen DataFine,
        // PercAvanzamento and VisualizzaGantt, and the money fields only when the context allows.
        if (s.Perc == 100)
        {
            edita = false;
        }

        if (s.Perc == 100
            && field is FaseEditField.DataFine or FaseEditField.PercAvanzamento or FaseEditField.VisualizzaGantt)
        {
            edita = true;
        }

        if (s.Perc == 100 && ctx.MoneyAt100
            && field is FaseEditField.OreLavoroPrev or FaseEditField.CostoOrario
                or FaseEditField.AltriCosti or FaseEditField.RicaviPrevisti)
        {
            edita = true;
        }

        if (field == FaseEditField.PercAvanzamento && s.Manuale == "N")
        {
            edita = false;
        }

        // Overrides the responsabile and Riesame checks above, so at 99 percent in non-manual mode
        // DataFine stays editable.
        if (field == FaseEditField.DataFine && s.Perc == 99 && s.Manuale == "N")
        {
            edita = true;
        }

        if (field == FaseEditField.DataFine && s.Manuale == "Y")
        {
            edita = true;
        }

        // Runs last so that no reopening rule above can unlock the dates of a default fase.
        if (s.IsDefault && field is FaseEditField.DataInizioPrev or FaseEditField.DataFinePrev
            or FaseEditField.DataInizio or FaseEditField.DataFine)
        {
            edita = false;
        }

        return edita;
    }

    /// <summary>
    /// Derives the values a change implies relative to prior, each step seeing the previous one's
    /// result. Example: prior DataInizio set, DataFine empty, 40 percent; submitted with DataInizio
    /// cleared and DataFine set: the percentage drops to 0, rises to 100, and DataInizio is
    /// refilled from DataFine.
    /// </summary>
    public static FaseEditForm ApplySideEffects(FaseEditForm f, FaseEditForm prior, bool? newTipoNotifica = null)
    {
        if (f.IdTipoFase != prior.IdTipoFase && newTipoNotifica is { } nt)
        {
            f = f with { Notifica = nt };
        }

        if (prior.DataInizio is not null && f.DataInizio is null)
        {
            f = f with { PercAvanzamento = 0 };
        }

        // Only a change of DataFine moves the percentage: setting it forces 100, clearing it turns
        // 100 into 0 and keeps any other value.
        if (f.DataFine != prior.DataFine)
        {
            if (f.DataFine is not null)
            {
                if (f.PercAvanzamento != 100)
                {
                    f = f with { PercAvanzamento = 100 };
                }
            }
            else if (f.PercAvanzamento == 100)
            {
                f = f with { PercAvanzamento = 0 };
            }

            if (f.DataInizio is null && f.DataFine is not null)
            {
                f = f with { DataInizio = f.DataFine };
            }
        }

        if (f.DataFinePrev != prior.DataFinePrev)
        {
            if (f.DataFinePrev is not null && f.DataInizioPrev is null)
            {
                f = f with { DataInizioPrev = f.DataFinePrev };
            }
        }

        return f;
    }

    public const string LockedFieldMessage = "Il campo non è modificabile nello stato attuale della fase";
    public const string PercRangeMessage = "La percentuale di avanzamento deve essere compresa tra 0 e 100";

    /// <summary>
    /// Only the first collected error is thrown, through ApiException.Validation; ResolveCollect
    /// gives all of them.
    /// </summary>
    public static FaseEditForm Resolve(FaseEditForm submitted, FaseEditForm prior, bool isDefault,
        string riesame, string? priorManuale, FaseEditContext ctx, bool? newTipoNotifica = null)
    {
        var errors = new List<(string Key, string Message)>();
        var result = ResolveCollect(submitted, prior, isDefault, riesame, priorManuale, ctx, errors, newTipoNotifica);
        if (errors.Count > 0)
        {
            throw ApiException.Validation(errors[0].Key, errors[0].Message);
        }

        return result;
    }

    public static FaseEditForm ResolveCollect(FaseEditForm submitted, FaseEditForm prior, bool isDefault,
        string riesame, string? priorManuale, FaseEditContext ctx, List<(string Key, string Message)> errors,
        bool? newTipoNotifica = null)
    {
        if (submitted.PercAvanzamento is < 0 or > 100)
        {
            errors.Add(("percAvanzamento", PercRangeMessage));
            return submitted;
        }

        var normal = ApplySideEffects(submitted, prior, newTipoNotifica);
        var priorState = StateOf(prior, isDefault, riesame, priorManuale);
        var normalState = StateOf(normal, isDefault, riesame, normal.AvanzamentoManuale ? "Y" : "N");

        foreach (var field in Fields)
        {
            if (Equal(field, submitted, prior))
            {
                continue;
            }

            // Fields ApplySideEffects can write are skipped when restoring their prior value and
            // rerunning the side effects reproduces the submitted value, so a derived change is
            // not reported as locked. Example: DataFine set and percentage sent as 100; reverting
            // the percentage and reapplying yields 100 again, so only DataFine is checked. The
            // is-test short-circuits, so WithPriorValue sees only its four fields.
            if (field is FaseEditField.DataInizioPrev or FaseEditField.DataInizio or FaseEditField.PercAvanzamento or FaseEditField.Notifica
                && Equal(field, ApplySideEffects(WithPriorValue(field, submitted, prior), prior, newTipoNotifica), submitted))
            {
                continue;
            }

            // DataFine is judged with the prior percentage, so the 100 that setting DataFine
            // itself forces does not decide whether it may be set.
            FaseEditState sideState = field == FaseEditField.DataFine
                ? normalState with { Perc = prior.PercAvanzamento }
                : normalState;

            // A change passes if the field is editable before or after the edit; errors are
            // collected, and the normalised form is returned regardless.
            if (!CanEdit(field, priorState, ctx) && !CanEdit(field, sideState, ctx))
            {
                errors.Add((JsonName(field), LockedFieldMessage));
            }
        }

        return normal;
    }

    /// <summary>
    /// Called for every FaseEditField member, so a new member must be added here and in JsonName or
    /// ResolveCollect throws.
    /// </summary>
    private static bool Equal(FaseEditField field, FaseEditForm a, FaseEditForm b) => field switch
    {
        FaseEditField.DescrFase => a.DescrFase == b.DescrFase,
        FaseEditField.IdResponsabile => a.IdResponsabile == b.IdResponsabile,
        FaseEditField.DataInizioPrev => a.DataInizioPrev == b.DataInizioPrev,
        FaseEditField.DataFinePrev => a.DataFinePrev == b.DataFinePrev,
        FaseEditField.DataInizio => a.DataInizio == b.DataInizio,
        FaseEditField.DataFine => a.DataFine == b.DataFine,
        FaseEditField.PercAvanzamento => a.PercAvanzamento == b.PercAvanzamento,
        FaseEditField.AvanzamentoManuale => a.AvanzamentoManuale == b.AvanzamentoManuale,
        FaseEditField.Notifica => a.Notifica == b.Notifica,
        FaseEditField.VisualizzaGantt => a.VisualizzaGantt == b.VisualizzaGantt,
        FaseEditField.Sospesa => a.Sospesa == b.Sospesa,
        FaseEditField.OreLavoroPrev => a.OreLavoroPrev == b.OreLavoroPrev,
        FaseEditField.CostoOrario => a.CostoOrario == b.CostoOrario,
        FaseEditField.AltriCosti => a.AltriCosti == b.AltriCosti,
        FaseEditField.RicaviPrevisti => a.RicaviPrevisti == b.RicaviPrevisti,
        FaseEditField.IdTipoFase => a.IdTipoFase == b.IdTipoFase,
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    private static FaseEditForm WithPriorValue(FaseEditField field, FaseEditForm f, FaseEditForm prior) => field switch
    {
        FaseEditField.PercAvanzamento => f with { PercAvanzamento = prior.PercAvanzamento },
        FaseEditField.DataInizio => f with { DataInizio = prior.DataInizio },
        FaseEditField.DataInizioPrev => f with { DataInizioPrev = prior.DataInizioPrev },
        FaseEditField.Notifica => f with { Notifica = prior.Notifica },
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    public static string JsonName(FaseEditField field) => field switch
    {
        FaseEditField.DescrFase => "descrFase",
        FaseEditField.IdResponsabile => "idResponsabile",
        FaseEditField.DataInizioPrev => "dataInizioPrev",
        FaseEditField.DataFinePrev => "dataFinePrev",
        FaseEditField.DataInizio => "dataInizio",
        FaseEditField.DataFine => "dataFine",
        FaseEditField.PercAvanzamento => "percAvanzamento",
        FaseEditField.AvanzamentoManuale => "avanzamentoManuale",
        FaseEditField.Notifica => "notifica",
        FaseEditField.VisualizzaGantt => "visualizzaGantt",
        FaseEditField.Sospesa => "sospesa",
        FaseEditField.OreLavoroPrev => "oreLavoroPrev",
        FaseEditField.CostoOrario => "costoOrario",
        FaseEditField.AltriCosti => "altriCosti",
        FaseEditField.RicaviPrevisti => "ricaviPrevisti",
        FaseEditField.IdTipoFase => "idTipoFase",
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    /// <summary>
    /// Every enum member in ascending value order, which sets the order of collected errors.
    /// </summary>
    private static readonly FaseEditField[] Fields = (FaseEditField[])Enum.GetValues(typeof(FaseEditField));
}
