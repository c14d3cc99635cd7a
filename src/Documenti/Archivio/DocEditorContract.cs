/*
 * Enums for document archive operations, most of them listing the outcomes one action can report.
 * In each status and decision enum the success member (Success, Ok or Allowed) comes first, so it
 * is value zero and also what default yields. No member has an explicit value, so inserting one in
 * the middle shifts the numbers of every member after it.
 */
#nullable enable

namespace Syrilio.Documenti.Archivio;

public enum DocWorkflowStatus
{
    Success,
    NotFound,
    Forbidden,
    WrongState,
    CheckedOut,
    AlreadyVerified,
    DistributedNeedsConfirm,
    DistributedBlocked,
}

public enum CancelApprovalDecision
{
    Allowed,
    NeedsDistribConfirm,
    BlockedDistributed,
}

/// <summary>
/// Names an archive source rather than an outcome; Company is its zero value.
/// </summary>
public enum DocArchiveSource
{
    Company,
    Common,
    Template,
}

public enum DocAutoDistribStatus
{
    Success,
    Forbidden,
    NotFound,
    InvalidLista,
}

/// <summary>
/// None is the zero value, so an unset field of this type selects no moment.
/// </summary>
public enum DocAutoPdfMoment
{
    None,
    BeforeApproval,
    AfterSubstitution,
}

public enum DocCheckoutStatus
{
    Success,
    /// <summary>
    /// Not found and forbidden share one member, so a checkout caller cannot tell them apart from
    /// the status alone.
    /// </summary>
    NotFoundOrForbidden,
    AlreadyCheckedOut,
    NotOwned,
    InvalidFile,
}

public enum DocCollegatoStatus
{
    Success,
    Forbidden,
    NotFound,
}

/// <summary>
/// Uses Ok rather than Success as its zero value; the other four members are the non-Ok outcomes.
/// </summary>
public enum DocCopySourceStatus
{
    Ok,
    NessunFile,
    NonModello,
    NessunaRevisioneValida,
    FilePubblico,
}

public enum DocCreateStatus
{
    Success,
    Forbidden,
    FolderNotFound,
    TipoNotFound,
    SourceNotFound,
    DuplicateCode,
    CodeRequired,
    ValidationError,
    NoSource,
}

public enum DocDeleteStatus
{
    Success,
    NotFound,
    Forbidden,
    Disabled,
    HasRevisions,
    Referenced,
    Extracted,
}

public enum DocDistribRapidaStatus
{
    Success,
    Forbidden,
    NotFound,
    NoRecipients,
}

public enum DocDistribuzioneWriteStatus
{
    Success,
    NotFound,
    Forbidden,
    WrongState,
    NoRecipients,
    InvalidRecipient,
}

public enum DocFolderMutationStatus
{
    Success,
    NotFound,
    Forbidden,
    NotEmpty,
    InvalidDestination,
}

public enum DocMoveStatus
{
    Success,
    NotFound,
    FolderNotFound,
    Forbidden,
}

public enum DocProprietaStatus
{
    Success,
    Forbidden,
    NotFound,
    Extracted,
    DuplicateCode,
    InvalidTipo,
    ValidationError,
}

/// <summary>
/// The largest enum here, with ten members, one per outcome a revision deletion can report.
/// </summary>
public enum DocRevisionDeleteStatus
{
    Success,
    Forbidden,
    NotFound,
    NotInRedazione,
    Extracted,
    Linked,
    InCheckList,
    HasNoFile,
    RevisionWithoutFileNotAllowed,
    WrongState,
}

/// <summary>
/// Describes an origin rather than an outcome; Normale is the zero value and the default.
/// </summary>
public enum DocRevisionOrigine
{
    Normale,
    DaFile,
    DaDoc,
    DaPrecedente,
}

public enum DocRevisionRenumberStatus
{
    Success,
    Forbidden,
    NotFound,
    NotInRedazione,
    Extracted,
    InvalidNumber,
}

public enum DocRevisioneNotaStatus
{
    Success,
    Forbidden,
    NotFound,
    Approved,
}

public enum DocRuoliUpdateStatus
{
    Success,
    Forbidden,
    NotFound,
}

public enum DocTagStatus
{
    Success,
    Forbidden,
    NotFound,
    InvalidTag,
}
