/*
 * Records exchanged by the messaging API; SetReadRequest's Read is validated as required.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Syrilio.Messaggi;

public sealed record SetReadRequest([property: Required, JsonRequired] bool Read);

public sealed record ToolbarActions(bool New, bool Reply, bool ReplyAll, bool Forward, bool Refresh, bool Delete);
