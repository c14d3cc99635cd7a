/*
 * Carries an intervento's scheduling settings as plain mutable properties with no validation, so
 * consistency between fields is left to the code that fills them.
 */
namespace Syrilio.Interventi;

/// <summary>
/// Proprietà di programmazione dell'intervento; <c>Mode</c> e <c>CalculationMethod</c> servono solo a colorare le tendine della Proposta.
/// </summary>
public sealed class InterventoProgramInfo    
{
    public bool IsAdvance { get; set; }
    /// <summary>
    /// Dates are plain strings that this class never parses or checks.
    /// </summary>
    public string? LastExecution { get; set; }
    public string? ScheduledExecution { get; set; }
    public int? FrequencyTypeId { get; set; }
    /// <summary>
    /// Unset non-nullable properties read as 0 or false, unlike the nullable ones, which read as
    /// null.
    /// </summary>
    public int Frequency { get; set; }
    public int CalculationBase { get; set; }
    public bool Repeats { get; set; }
    public bool Continuous { get; set; }
    public string? RepeatUntil { get; set; }
    public bool Suspended { get; set; }
    public int? Mode { get; set; }
    public int? CalculationMethod { get; set; }
    public string? UnitCode { get; set; }
    public decimal? Value { get; set; }
    public decimal? LastValue { get; set; }
    public int? AdvancedFrequencyTypeId { get; set; }
    public int? AdvancedFrequency { get; set; }
    public string? LastDate { get; set; }
}
