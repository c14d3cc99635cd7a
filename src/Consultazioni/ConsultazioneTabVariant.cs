using System.Collections.Generic;

namespace Syrilio.Consultazioni;

/// <summary>
/// A secondary result shape of a tab: replaces the base select and adds extra output columns.
/// </summary>
public sealed record ConsultazioneTabVariant(string Mode, string BaseSelect, IReadOnlyList<ColumnSpec> ExtraColumns);
