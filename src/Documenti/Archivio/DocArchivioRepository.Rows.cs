/*
 * Declares, inside the partial repository class, one public enum and a set of private,
 * behavior-free row types that hold flat query results. Nearly every type exposes only public
 * auto-properties with setters, so a mapper such as Dapper can fill them by matching column names.
 * The one exception, DocMessageTarget, is a positional record that can only be populated through
 * its constructor. Several columns that share a name get different CLR types in different rows, so
 * each row's declared type, not its name, decides what a query must return.
 */
using System.IO.Compression;
using Dapper;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// The enum has four members and no explicit values, so Good is 0 and is what an uninitialized
    /// field of this enum type holds.
    /// </summary>
    public enum OnlyOfficeFileKind
    {
        Good,
        Original,
        Main,
        Public
    }

    private sealed partial class CreateTipoRow
    {
        /// <summary>
        /// Every property here is nullable, so a missing or NULL column leaves it null. Code that
        /// reads these values must handle null for the prefix, the support id and both
        /// descriptions.
        /// </summary>
        public string? CodicePrefisso { get; set; }
        public int? IdTipoSupporto { get; set; }
        public string? GestioneFile { get; set; }
        public string? DescrNuovoDocumento { get; set; }
        public string? DescrTipoDocumento { get; set; }
    }

    private sealed class CreateSourceFileRow
    {
        /// <summary>
        /// Estensione, the Document bytes and IsCompressed are all nullable. A row can therefore
        /// exist with no blob, and callers must check Document before reading it.
        /// </summary>
        public string? Estensione { get; set; }
        public byte[]? Document { get; set; }
        /// <summary>
        /// The compression flag is declared as text, not as a bool. Any test on it compares string
        /// values, and a null is a distinct case that matches neither value.
        /// </summary>
        public string? IsCompressed { get; set; }
    }

    private sealed class PublicFileRow
    {
        public int IdDocumento { get; set; }
        public int IdCartella { get; set; }
        /// <summary>
        /// GestioneFile is a string in this row and in CreateTipoRow, but a bool in RenumberRow and
        /// WorkflowTargetRow. A query shared between these rows would have to return a compatible
        /// type for each.
        /// </summary>
        public string? GestioneFile { get; set; }
        public int IdFileAlt { get; set; }
        public bool CheckedOut { get; set; }
        public bool HasDataCreazione { get; set; }
        public bool HasDataApprovazione { get; set; }
        /// <summary>
        /// Like WorkflowTargetRow and RevisioneRow, this row carries two verification counts and
        /// two expected-verifier counts as plain ints. It does no comparison between them, so any
        /// completeness check happens wherever the row is consumed.
        /// </summary>
        public int CountVerifiche { get; set; }
        public int NroVerifiche { get; set; }
        public bool UseRolesMultiVer { get; set; }
        public int ExpectedVerifiers { get; set; }
        public int CompletedExpectedVerifiers { get; set; }
        public bool CanApprova { get; set; }
    }

    private sealed class RevNotaRow
    {
        public int IdDocumento { get; set; }
        public DateTime? DataApprovazione { get; set; }
    }

    private sealed class RenumberRow
    {
        public int IdDocumento { get; set; }
        public int IdCartella { get; set; }
        public int Nro { get; set; }
        public int IdUtenteEstr { get; set; }
        public DateTime? DataApprovazione { get; set; }
        public string? Note { get; set; }
        public int Verifiche { get; set; }
        public bool HasFile { get; set; }
        /// <summary>
        /// GestioneFile is a bool here, unlike the string version in PublicFileRow and
        /// CreateTipoRow.
        /// </summary>
        public bool GestioneFile { get; set; }
        public bool IsAdminCartella { get; set; }
        public bool CanVerifica { get; set; }
        public bool CanEdit { get; set; }
        public bool CanRev { get; set; }
    }

    private sealed class RevisionDeleteRow
    {
        public int IdDocumento { get; set; }
        public int IdCartella { get; set; }
        public int IdDocFile { get; set; }
        public int IdUtenteEstr { get; set; }
        public DateTime? DataApprovazione { get; set; }
        public int Verifiche { get; set; }
    }

    private sealed class CreateRevDocRow
    {
        public int IdCartella { get; set; }
        public int IdTipo { get; set; }
    }

    private sealed class CreateRevPermRow
    {
        public bool CanEdit { get; set; }
        public bool CanRev { get; set; }
    }

    private sealed class CreateRevLastRow
    {
        public int Nro { get; set; }
        public int IdDocFile { get; set; }
        public string? Ext { get; set; }
        public DateTime? DataApprovazione { get; set; }
    }

    private sealed class InsertFileRow
    {
        public int IdDocumento { get; set; }
        public int IdCartella { get; set; }
        public int IdDocFile { get; set; }
        public DateTime? DataApprovazione { get; set; }
        public string? GestioneFile { get; set; }
        public int Verifiche { get; set; }
    }

    private sealed class PasteSourceRow
    {
        public int IdTipo { get; set; }
        public string? Codice { get; set; }
        public string? Descrizione { get; set; }
    }

    /// <summary>
    /// As a positional record this type has no settable properties and is immutable once built. It
    /// can be materialized only by calling its constructor, so the query's columns must line up
    /// with these eleven parameters by name and type. Codice and Descrizione are non-nullable
    /// strings, while Note and the three file/tag ids accept null.
    /// </summary>
    private sealed record DocMessageTarget(
        int IdRevisione,
        int IdCartella,
        int NroRevisione,
        int Stato,
        string Codice,
        string Descrizione,
        string? Note,
        int? IdDocFile,
        int? IdFileAlt,
        int? IdDocTags,
        bool UseRolesMultiVer
    );

    private sealed class DistribuzioneSeedRow
    {
        public int? IdDipendente { get; set; }
        public int? IdConto { get; set; }
        public int? IdContatto { get; set; }
        public string? TipoDistribuzione { get; set; }
        /// <summary>
        /// NroCopie is a non-nullable int, so it reads as 0 when never assigned. The recipient ids
        /// beside it are all nullable.
        /// </summary>
        public int NroCopie { get; set; }
        public string? Note { get; set; }
    }

    private sealed class TipoDaExtRow
    {
        public string? Descrizione { get; set; }
        public string? CodicePrefisso { get; set; }
        /// <summary>
        /// CodiceObbligatorio is held as text rather than a bool. Any test on it must compare
        /// string values and must treat null as a separate case.
        /// </summary>
        public string? CodiceObbligatorio { get; set; }
    }

    private sealed class AutoDistribRuleRow
    {
        public int Id { get; set; }
        public string? Lista { get; set; }
        public bool Attiva { get; set; }
        public bool Propaga { get; set; }
        public bool InviaMessaggio { get; set; }
        public string? Note { get; set; }
        public int IdLista { get; set; }
    }

    private sealed class ModelloRevisionRow
    {
        public int IdRevisione { get; set; }
        public string? Modello { get; set; }
        public int? IdFileAlt { get; set; }
    }

    private sealed class CheckoutRow
    {
        public int IdRevisione { get; set; }
        public int IdDocumento { get; set; }
        public string? Codice { get; set; }
        public string? Descrizione { get; set; }
        public string? Estensione { get; set; }
        public DateTime? DataEstrazione { get; set; }
        public string? ComputerName { get; set; }
    }

    private sealed class WorkflowTargetRow
    {
        public int IdDocumento { get; set; }
        public int IdCartella { get; set; }
        public bool HasDataCreazione { get; set; }
        public bool HasDataApprovazione { get; set; }
        public int CountVerifiche { get; set; }
        public int NroVerifiche { get; set; }
        public bool VerificaEApprova { get; set; }
        public bool GestioneFile { get; set; }
        public bool HasFile { get; set; }
        public bool CheckedOut { get; set; }
        public bool AlreadyVerifiedByMe { get; set; }
        public int NroDistrib { get; set; }
        public bool CanVerifica { get; set; }
        public bool CanVRaw { get; set; }
        public bool CanApprova { get; set; }
        public bool CanSend { get; set; }
        public bool UseRolesMultiVer { get; set; }
        public bool VerificaAutoMessage { get; set; }
        public bool CanAdminFolder { get; set; }
        public int NroRevisione { get; set; }
        public string? DescrDocumento { get; set; }
        public int ExpectedVerifiers { get; set; }
        public int CompletedExpectedVerifiers { get; set; }
    }

    private sealed class AutoDistributionTarget
    {
        public int IdDocumento { get; set; }
        public int IdCartella { get; set; }
        public int NroRevisione { get; set; }
        public string? Codice { get; set; }
        public string? Descrizione { get; set; }
        public string? NoteRevisione { get; set; }
        /// <summary>
        /// Here DataApprovazione is a non-nullable DateTime, while every other row declares it
        /// DateTime?. This type therefore cannot represent a revision without an approval date.
        /// </summary>
        public DateTime DataApprovazione { get; set; }
        public int? IdFile { get; set; }
        public string? Estensione { get; set; }
        public bool AutoDistribuzioneAttiva { get; set; }
    }

    private sealed class AutoDistributionRecipient
    {
        /// <summary>
        /// Tipo starts as an empty string rather than null. A recipient whose type is never
        /// assigned still yields a non-null value.
        /// </summary>
        public string Tipo { get; set; } = "";
        public int? IdDipendente { get; set; }
        public int? IdConto { get; set; }
        public int? IdContatto { get; set; }
        public int NroCopie { get; set; }
        public string? Note { get; set; }
        public bool SendMessage { get; set; }
        public int? IdUtente { get; set; }
        public string? Nome { get; set; }
        public string? Email { get; set; }
        public string? NoteDistribuzione { get; set; }
    }

    private sealed class VerificationCancellationMessageRow
    {
        public string? Codice { get; set; }
        public string? Descrizione { get; set; }
        public int NroRevisione { get; set; }
        public string? Percorso { get; set; }
        public int? IdFile { get; set; }
        public string? Utente { get; set; }
    }

    private sealed class OnlyOfficeMetaRow
    {
        /// <summary>
        /// FileSize is a long? here, but an int? in RevisioneRow, so the two rows can hold
        /// different ranges for what is named the same quantity.
        /// </summary>
        public long? FileSize { get; set; }
        public string? IsCompressed { get; set; }
    }

    private sealed class DistribuzioneWriteTarget
    {
        public int IdRevisione { get; set; }
        public DateTime? DataApprovazione { get; set; }
        public DateTime? DataConservazione { get; set; }
        public bool CanSend { get; set; }
    }

    private sealed class DistribuzioneSendTarget
    {
        public DateTime? Conservata { get; set; }
        public int IdRevisione { get; set; }
        public int NroRevisione { get; set; }
        public string? Codice { get; set; }
        public string? Descrizione { get; set; }
        public string? NoteDistribuzione { get; set; }
        /// <summary>
        /// Distribuita is a string that defaults to "N" in this row, whereas RevisioneRow holds
        /// Distribuita as a bool. A new instance reads "N" until it is assigned.
        /// </summary>
        public string Distribuita { get; set; } = "N";
        public bool ConfermaNotifica { get; set; }
        public int? IdFile { get; set; }
        public bool CanSend { get; set; }
    }

    private sealed class RevisioneFileRow
    {
        public int? IdFile { get; set; }
        public string? Estensione { get; set; }
        public string? DescrDocumento { get; set; }
        public string? CodDocumento { get; set; }
    }

    private sealed class RevisioneFileBlobRow
    {
        public byte[]? Document { get; set; }
        public string? IsCompressed { get; set; }
    }

    private sealed class CheckoutTargetRow
    {
        /// <summary>
        /// IdFile is a non-nullable int here, unlike the int? in RevisioneFileRow and elsewhere, so
        /// an unassigned value reads as 0 instead of null.
        /// </summary>
        public int IdFile { get; set; }
        public string? Estensione { get; set; }
        public string? CodDocumento { get; set; }
        public string? DescrDocumento { get; set; }
        public int? IdUtenteEstr { get; set; }
        public string? ComputerName { get; set; }
        /// <summary>
        /// This row carries file metadata, the current extraction owner and the raw bytes with
        /// their text compression flag all together. A single fetch thus supplies everything needed
        /// to hand the file out. IdUtenteEstr is nullable here, but a plain int in RenumberRow and
        /// RevisioneRow.
        /// </summary>
        public byte[]? Document { get; set; }
        public string? IsCompressed { get; set; }
    }

    /// <summary>
    /// RevisioneRow is the widest row. It combines in one flat record the revision dates and
    /// people, verification counts, distribution state, the main file and the alternate file, plus
    /// extraction details and several permission-like flags. Each nullable member may be null
    /// independently of the others.
    /// </summary>
    private sealed class RevisioneRow
    {
        public int IdRevisione { get; set; }
        public int NroRevisione { get; set; }
        public DateTime? DataCreazione { get; set; }
        public string? Redattore { get; set; }
        public DateTime? DataApprovazione { get; set; }
        public string? Approvatore { get; set; }
        public DateTime? DataValidita { get; set; }
        public DateTime? DataConservazione { get; set; }
        public string? Note { get; set; }
        public string? Ubicazione { get; set; }
        public int IdUbicazione { get; set; }
        public int CountVerifiche { get; set; }
        public int NroVerifiche { get; set; }
        public int ExpectedVerifiers { get; set; }
        public int CompletedExpectedVerifiers { get; set; }
        public bool VerificaEApprova { get; set; }
        public int NroDistrib { get; set; }
        public bool Distribuita { get; set; }
        public int? IdDocFile { get; set; }
        public string? Estensione { get; set; }
        /// <summary>
        /// FileSize is an int? here, narrower than the long? in OnlyOfficeMetaRow.
        /// </summary>
        public int? FileSize { get; set; }
        public string? AutoreUltimaModifica { get; set; }
        public DateTime? DataUltimaModifica { get; set; }
        public bool FilePubblico { get; set; }
        public int? IdFileAlt { get; set; }
        public string? EstensioneFileAlt { get; set; }
        public string? RedattoreFileAlt { get; set; }
        public DateTime? DataInsFileAlt { get; set; }
        /// <summary>
        /// DistribuitoAMe, and VerificatoDaMe further down, are plain booleans. Whichever user they
        /// refer to is fixed by the query that fills the row, not by this type.
        /// </summary>
        public bool DistribuitoAMe { get; set; }
        public int IdUtenteEstr { get; set; }
        public string? ComputerName { get; set; }
        public string? FileInModificaDa { get; set; }
        public DateTime? DataEstrazione { get; set; }
        public bool Modificabile { get; set; }
        public bool GestioneFile { get; set; }
        public int IdListaDistrib { get; set; }
        public bool UseRolesMultiVer { get; set; }
        public bool VerificatoDaMe { get; set; }
        public bool AutoSubstitute { get; set; }
    }
}
