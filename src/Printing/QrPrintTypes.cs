namespace Syrilio.Printing;

/// <summary>Unscaled caller data for the QR badge sheet. The badge scale/padding live on the sheet's own options;
/// nothing here carries style.</summary>
/// <remarks>The caller pairs each element's display description with its QR image bytes. <paramref name="Link"/> is
/// the document's resolved URL — shown beneath the Descr when present.</remarks>
public sealed record QrPrintEntry(string Descr, string Link, byte[] Qr);

/// <summary>One class block on the sheet — class name → its entries.</summary>
public sealed record QrPrintGroup(string ClassName, IReadOnlyList<QrPrintEntry> Entries);

/// <summary>The whole badge-sheet document. <paramref name="Logo"/> is the already-loaded company-logo PNG bytes; <see langword="null"/> ⇒
/// no logo cell.</summary>
public sealed record QrPrintDoc(string Title, string CompanyName, byte[]? Logo, IReadOnlyList<QrPrintGroup> Groups);
