namespace Syrilio.Evento;

/// <summary>One wizard-provided cdata value (the &lt;cdata&gt; element of Wizard.Request): the same (FieldId, Value) shape DaEvento.cdata carries.</summary>
public sealed record WizardCdataValue(int FieldId, string Value);
