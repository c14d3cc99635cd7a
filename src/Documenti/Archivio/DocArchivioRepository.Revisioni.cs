using System.Data;
using Dapper;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Revision grid of a document (RevisioniSql, newest first, readable under DocReadAcl). The state
    /// is derived as the workflow derives it: by role verifiers on multi-verifier types, otherwise by
    /// count. The OnlyOffice flag marks a revision the user holds in a browser ("web") edit of an
    /// editable file (DocRevisionCheckout.IsOnlyOfficeEdit).
    /// </summary>
    public List<DocRevisione> Revisioni(int idDocumento, int userId, bool isAdmin, int? idDipendente)
    {
        using IDbConnection conn = _db.Create();
        return conn.Query<RevisioneRow>(RevisioniSql,
                new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0, idDipendente = idDipendente ?? 0 })
            .Select(r =>
            {
                var stato = r.UseRolesMultiVer
                    ? RevisioneStato.DeriveWithRoles(r.DataCreazione.HasValue, r.CountVerifiche, r.ExpectedVerifiers, r.CompletedExpectedVerifiers, r.DataApprovazione.HasValue)
                    : RevisioneStato.Derive(r.DataCreazione.HasValue, r.CountVerifiche, r.NroVerifiche, r.DataApprovazione.HasValue);
                return new DocRevisione(
                    r.IdRevisione, r.NroRevisione, r.DataCreazione,
                    r.Redattore, r.Approvatore, r.DataApprovazione,
                    r.DataValidita, r.DataConservazione, r.Note, r.Ubicazione,
                    r.IdUbicazione, stato, RevisioneStato.Label(stato),
                    r.CountVerifiche, r.NroVerifiche, r.VerificaEApprova,
                    r.NroDistrib, r.Distribuita,
                    r.IdDocFile, r.Estensione, r.FileSize, r.AutoreUltimaModifica,
                    r.DataUltimaModifica, r.FilePubblico,
                    r.IdFileAlt, r.EstensioneFileAlt, r.RedattoreFileAlt, r.DataInsFileAlt,
                    r.DistribuitoAMe, r.IdUtenteEstr, r.Modificabile,
                    r.GestioneFile, r.IdListaDistrib,
                    r.UseRolesMultiVer, r.VerificatoDaMe, r.AutoSubstitute,
                    r.IdUtenteEstr == userId && DocRevisionCheckout.IsOnlyOfficeEdit(r.ComputerName, r.Estensione),
                    r.FileInModificaDa, r.DataEstrazione);
            })
            .ToList();
    }
}
