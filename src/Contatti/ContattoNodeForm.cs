/*
 * Records for saving an edited tree of contacts. Each node carries its own key and an optional
 * parent key. ContattiSaveForm bundles the nodes with an optional list of known rows.
 */
using System.Collections.Generic;

namespace Syrilio.Contatti {
    /// <summary>Nodo dell'editor contatti: chiave + PARENT_KEY.</summary>
    public sealed record ContattoNodeForm(int Key, int? ParentKey, string? Nome, string? Cognome, string? Titolo, string? Ruolo,
                                          string? Telefono, string? Cellulare, string? Email, string? Note, bool Attivo, bool Assistente,
                                          int? IdIndirizzo, string? Fax = null, string? TelAbitazione = null, int? Seq = null) {
        /// <summary>
        /// Copies only the contact fields. Key, ParentKey and Seq are dropped, and the first
        /// argument of ContattoForm is passed as null.
        /// </summary>
        public ContattoForm ToForm() => new(null, Nome, Cognome, Titolo, Ruolo, Telefono, Cellulare, Email, Note, Attivo, Assistente, IdIndirizzo, Fax, TelAbitazione);
    }

    /// <summary>
    /// Known defaults to null when omitted.
    /// </summary>
    public sealed record ContattiSaveForm(IReadOnlyList<ContattoNodeForm> Nodes, IReadOnlyList<Syrilio.Common.KnownRow>? Known = null);
}
