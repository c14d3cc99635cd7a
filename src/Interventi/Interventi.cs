/*
 * Defines data shapes for interventions: a stored cost row with audit fields, the input for
 * writing one, and inputs for closing an intervention or creating and closing it together. These
 * types only carry values and hold no behaviour.
 */
using System;
using System.Collections.Generic;
using Syrilio.Common;
namespace Syrilio.Interventi
{
    public sealed record InterventoCosto(
        int Id, int? ArticoloId, int? TipoCostoId, string Data,
        string CodArticolo, string Articolo, string TipoCosto, string CodUm,
        decimal Quantita, decimal Prezzo, decimal Importo,
        int? DipendenteId, string Dipendente, string Descrizione)
        {
            /// <summary>
            /// Version has no initializer, so it stays null unless set when the record is created.
            /// </summary>
            public string Version { get; init; }
            public string? InseritoDa { get; init; }
            public DateTime? DataIns { get; init; }
            public string? ModificatoDa { get; init; }
            public DateTime? DataUltimaMod { get; init; }
        }
    /// <summary>
    /// Unlike InterventoCosto, this input has no Id, Importo or display text, only ids and entered
    /// values.
    /// </summary>
    public sealed record InterventoCostoInput(
        int? ArticoloId, int? TipoCostoId, string Data, string CodUm,
        decimal Quantita, decimal Prezzo, int? DipendenteId, string Descrizione);

    public sealed record InterventoMaterialCloseRow(int Id, bool PresaVisione);
    public sealed class InterventoCloseInput
    {
        public int EsitoId { get; set; }
        public string DataEsecuzione { get; set; }
        public string OraEsecuzione { get; set; }
        public string Note { get; set; }
        public decimal Costo { get; set; }
        /// <summary>
        /// This has no default, so it is null unless set, while the two lists below start empty.
        /// </summary>
        public IReadOnlyList<KnownRow> ChecklistKnown { get; set; }
        public IReadOnlyList<InterventoChecklistRow> Checklist { get; set; } = Array.Empty<InterventoChecklistRow>();
        public IReadOnlyList<InterventoMaterialCloseRow> MaterialChecklist { get; set; } = Array.Empty<InterventoMaterialCloseRow>();
        public decimal? OreEffettive { get; set; }
        public string OraInizio { get; set; }
        public string OraFine { get; set; }
    }
    public sealed record InterventoCreateAndCloseInput(InterventoForm Form, InterventoCloseInput Close);
}
