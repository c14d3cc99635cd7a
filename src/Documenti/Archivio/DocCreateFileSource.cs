/*
 * Pairs raw file bytes with their extension; record equality compares the byte array by reference.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocCreateFileSource(byte[] Bytes, string Estensione);
