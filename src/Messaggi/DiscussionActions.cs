namespace Syrilio.Messaggi;

/// <summary>
/// Azioni permesse dalla discussione
/// </summary>
/// <param name="CanCloseOrReopen">TRUE se permessa la chiusura o riapertura della discussione</param>
/// <param name="CanAddUsers">TRUE se permesso l'ingresso nella discussione</param>
/// <param name="CanPost">TRUE se l'utente può inserire post nella discussione</param>
public sealed record DiscussionActions(bool CanCloseOrReopen, bool CanAddUsers, bool CanPost);
