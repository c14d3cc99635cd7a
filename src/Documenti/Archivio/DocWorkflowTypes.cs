/*
 * Declares the outcome codes returned by document workflow operations, one enum per operation,
 * plus the revision origin and the moment for automatic PDF. None of them sets explicit values, so
 * each member's number follows declaration order from 0. Reordering or inserting members changes
 * the stored or compared numbers.
 */
namespace Syrilio.Documenti.Archivio;

public enum DocAutoDistribStatus
{
    Success,
    Forbidden,
    NotFound,
    InvalidLista,
}

/// <summary>
/// None is 0, so an unset value of this type means no automatic PDF.
/// </summary>
public enum DocAutoPdfMoment
{
    None,
    BeforeApproval,
    AfterSubstitution,
}

/// <summary>
/// Success is the first member and so equals 0. A default or uninitialized status therefore reads
/// as Success; the same holds for the other enums that start with Success or Ok.
/// </summary>
public enum DocCheckoutStatus
{
    Success,
    NotFoundOrForbidden,
    AlreadyCheckedOut,
    NotOwned,
    InvalidFile,
    Obsolete,
    TypeNotManaged,
}

public enum DocCollegatoStatus
{
    Success,
    Forbidden,
    NotFound,
}

public enum DocCopySourceStatus
{
    Ok,
    NessunFile,
    NonModello,
    NessunaRevisioneValida,
    FilePubblico,
}

/// <summary>
/// The widest set of creation outcomes; callers switching on it need a branch for each of the
/// eleven members.
/// </summary>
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
    Obsolete,
    TypeNotManaged,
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
    Obsolete,
}

public enum DocFolderMutationStatus
{
    Success,
    NotFound,
    Forbidden,
    NotEmpty,
    InvalidDestination,
}

public enum DocMessaggioStatus
{
    Success,
    NotFound,
    InvalidRecipients,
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
    Obsolete,
}

/// <summary>
/// Normale is 0 and is the default origin when none is set.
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
    Obsolete,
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

/// <summary>
/// Two members report distribution states, one that needs confirmation and one that blocks; they
/// are separate from WrongState and CheckedOut.
/// </summary>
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
    Obsolete,
}
