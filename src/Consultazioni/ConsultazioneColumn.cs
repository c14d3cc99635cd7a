/*
 * Describes one grid column: name, type, caption and optional display settings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syrilio.Consultazioni;

public sealed record ConsultazioneColumn(
    string Name, string Type, string Caption, int? Width = null,
    string Alignment = "left", bool Visible = true, string? Cell = null);
