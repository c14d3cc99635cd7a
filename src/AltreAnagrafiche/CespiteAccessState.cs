namespace Syrilio.AltreAnagrafiche;

/// <summary>Written for AltreAnagraficheAccess and its callers: what the calling user may do with
/// one asset record, and its lock and template flags.</summary>
public sealed record CespiteAccessState(int Id, bool CanOpen, bool CanModify, bool Locked, bool Template);
