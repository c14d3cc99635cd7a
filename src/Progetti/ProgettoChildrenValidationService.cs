/*
 * Validates a progetto's staged child rows against the database without saving them. Validate
 * opens a connection through the attività repository and starts a transaction on it. It then binds
 * both, with the progetto id, into a DbFacts that it passes to ProgettoChildrenValidator. Every
 * fact the validator asks for becomes one repository query on that same connection and
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Syrilio.Progetti
{
    // The server-side run: opens one connection and transaction, wires the
    // DB-reading facts the repositories expose and hands everything to
    // ProgettoChildrenValidator. The transaction is never committed, so
    // validation writes nothing.
    public class ProgettoChildrenValidationService
    {
        /// <summary>
        /// These repositories are used only through DbFacts, and _attivita also supplies the
        /// connection.
        /// </summary>
        private readonly AttivitaWriteRepository _attivita;
        private readonly CostiWriteRepository _costi;
        private readonly RicaviWriteRepository _ricavi;

        public ProgettoChildrenValidationService(
            AttivitaWriteRepository attivita,
            CostiWriteRepository costi,
            RicaviWriteRepository ricavi)
        {
            _attivita = attivita;
            _costi = costi;
            _ricavi = ricavi;
        }

        // Validates the staged child sets of the given progetto and returns
        // every violated constraint as per-(section, id, field) issues.
        // Nothing is persisted.
        public virtual List<ProgettoChildIssue> Validate(int idProgetto, ProgettoChildrenStaged staged)
        {
            // The using declarations dispose the transaction first and then the connection when
            // Validate returns. The validator returns a finished list, so all of its fact reads
            // happen before that.
            using var conn = _attivita.OpenConnection();
            using var tx = conn.BeginTransaction();
            return ProgettoChildrenValidator.Validate(
                staged,
                new DbFacts(_attivita, _costi, _ricavi, conn, tx, idProgetto));
        }

        /// <summary>
        /// Each member forwards to a single repository call with the shared conn and tx, so every
        /// read in one run goes through the same transaction.
        /// </summary>
        private sealed class DbFacts : IProgettoChildrenFacts
        {
            private readonly AttivitaWriteRepository attivita;
            private readonly CostiWriteRepository costi;
            private readonly RicaviWriteRepository ricavi;
            private readonly IDbConnection conn;
            private readonly IDbTransaction tx;
            private readonly int idProgetto;

            public DbFacts(
                AttivitaWriteRepository attivita,
                CostiWriteRepository costi,
                RicaviWriteRepository ricavi,
                IDbConnection conn,
                IDbTransaction tx,
                int idProgetto)
            {
                this.attivita = attivita;
                this.costi = costi;
                this.ricavi = ricavi;
                this.conn = conn;
                this.tx = tx;
                this.idProgetto = idProgetto;
            }

            public bool CostoTipoRequiresArticolo(int idTipoCosto)
                => costi.TipoRequiresArticolo(conn, tx, idTipoCosto);

            public bool RicavoTipoRequiresArticolo(int idTipoRicavo)
                => ricavi.TipoRequiresArticolo(conn, tx, idTipoRicavo);

            public (int? MaxAttivita, int? MaxOre) AttivitaParams()
                => attivita.LoadParams(conn, tx);

            public (string Attivo, string Display) Dipendente(int idDipendente)
                => attivita.DipendenteStato(conn, tx, idDipendente);

            /// <summary>
            /// Only this fact passes idProgetto. The validator builds excludeIds from the deleted
            /// ids, the earlier staged rows' ids and the current row's id.
            /// </summary>
            public decimal SumOreForDipOnDate(int idDipendente, DateTime data, IReadOnlyCollection<int> excludeIds)
                => attivita.SumOreForDipOnDateExcluding(conn, tx, idProgetto, idDipendente, data, excludeIds);
        }
    }
}
