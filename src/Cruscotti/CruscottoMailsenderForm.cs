using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Syrilio.Common;
using SkiaSharp;

namespace Syrilio.Cruscotti;

/// <summary>Rappresentazione dei dati inviati dalla modal.</summary>
public sealed record CruscottoMailsenderForm(
    bool Enabled,
    int RecurrenceType,
    int? DayOfWeek,
    int? DayOfMonth,
    int? DayOfYear,
    int? MonthOfYear,
    string? StartDate,
    string? EndDate,
    string? SendTime,
    string? EmailSubject,
    string? EmailBody,
    string? AttachmentName,
    CruscottoRecipientDto[] Recipients);

/// <summary>Riga dello storico invii per la modal.</summary>
public sealed record CruscottoHistoryDto(
    string? SentTo,
    string? Email,
    string SentOn,
    int? Status,
    string RecipientType,
    int Id,
    bool HasXlsx,
    bool HasPng);

/// <summary>Contatto da mostrare nella ricerca del destinatario.</summary>
public sealed record CruscottoContattoDto(int Id, string Descr, string? Email);
