/*
 * Checks ImpegnoMoveRules.Reject, which takes the requested move and the item's facts and returns
 * null to allow the move or an Italian message to refuse it. Facts starts from an open,
 * programmed, non-recurring item with an open phase and no limits, so each test changes a single
 * fact.
 */
using Syrilio.Calendar;
using Xunit;

namespace Syrilio.Tests.Calendar;

public class ImpegnoMoveRulesTests
{
    private static readonly DateTime Nine = new(2026, 12, 10, 9, 0, 0);

    private static MoveFacts Facts(bool closed = false, bool recurring = false, bool programmata = true,
        bool phaseOpen = true, DateTime? notBefore = null, bool linear = false, double? maxOre = null)
        => new(closed, recurring, programmata, phaseOpen, notBefore, linear, maxOre);

    [Fact]
    public void An_open_disposition_moves()
        => Assert.Null(ImpegnoMoveRules.Reject(new MoveRequest("eventi-disp", Nine, Nine.AddHours(1), false), Facts()));

    /// <summary>
    /// Zero minutes is an invalid interval, prg-costi is never moved, and a promemoria lasting 24
    /// hours ends on another day.
    /// </summary>
    [Theory]
    [InlineData("eventi-disp", 0, "Intervallo non valido.")]
    [InlineData("prg-costi", 60, "Questo tipo di impegno non si sposta dal calendario.")]
    [InlineData("promemoria", 24 * 60, "L'impegno deve iniziare e finire nello stesso giorno.")]
    public void Empty_windows_fixed_kinds_and_multi_day_reminders_are_refused(string kind, int minutes, string message)
        => Assert.Equal(message, ImpegnoMoveRules.Reject(new MoveRequest(kind, Nine, Nine.AddMinutes(minutes), false), Facts()));

    [Fact]
    public void Closed_items_and_recurring_memos_stay_put()
    {
        // A closed memo is refused. A recurring memo gets the RecurringMemo message.
        Assert.Equal("L'impegno è chiuso e non si può spostare.",
            ImpegnoMoveRules.Reject(new MoveRequest("memo", Nine, Nine.AddHours(1), false), Facts(closed: true)));
        Assert.Equal(ImpegnoMoveRules.RecurringMemo,
            ImpegnoMoveRules.Reject(new MoveRequest("memo", Nine, Nine.AddHours(1), false), Facts(recurring: true)));
    }

    /// <summary>
    /// Without the confirm flag a linear workflow returns ConfirmLinearWorkflow. Sending the flag
    /// lets the same move through.
    /// </summary>
    [Theory]
    [InlineData(false, ImpegnoMoveRules.ConfirmLinearWorkflow)]
    [InlineData(true, null)]
    public void Linear_workflow_asks_for_confirmation_once(bool confirm, string? expected)
        => Assert.Equal(expected,
            ImpegnoMoveRules.Reject(new MoveRequest("eventi-disp", Nine, Nine.AddHours(1), confirm), Facts(linear: true)));

    /// <summary>
    /// A start at 9:00 on the 10th is refused when the earliest allowed date is the 11th.
    /// </summary>
    [Fact]
    public void A_disposition_does_not_go_before_its_event()
        => Assert.StartsWith("La disposizione non può precedere la data dell'evento",
            ImpegnoMoveRules.Reject(new MoveRequest("eventi-disp", Nine, Nine.AddHours(1), false), Facts(notBefore: Nine.AddDays(1))));

    /// <summary>
    /// Every move lasts two hours. A non-programmed activity and a closed phase are refused, and a
    /// 1.5-hour maximum is exceeded. A 2-hour maximum is met, so reaching the limit exactly is
    /// allowed.
    /// </summary>
    [Theory]
    [InlineData(false, true, 2.0, "Solo le attività programmate si possono spostare.")]
    [InlineData(true, false, 2.0, "La fase del progetto è chiusa.")]
    [InlineData(true, true, 1.5, "L'attività supera il massimo di 1.5 ore previsto dal progetto.")]
    [InlineData(true, true, 2.0, null)]
    public void Project_activity_needs_programmed_open_phase_within_hours(bool programmata, bool phaseOpen, double max, string? expected)
    {
        var msg = ImpegnoMoveRules.Reject(new MoveRequest("prg-attivita", Nine, Nine.AddHours(2), false),
            Facts(programmata: programmata, phaseOpen: phaseOpen, maxOre: max));
        // The expected text is rebuilt with 1.5 formatted as 0.## in the current culture, so the
        // comparison holds whatever the decimal separator.
        Assert.Equal(expected?.Replace("1.5", 1.5.ToString("0.##")), msg);
    }
}
