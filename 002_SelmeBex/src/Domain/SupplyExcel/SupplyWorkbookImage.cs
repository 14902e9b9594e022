/*
 * Raw image bytes paired with their file extension.
 */
namespace SelmeBex.Domain.SupplyExcel;

public sealed record SupplyWorkbookImage(byte[] Data, string Extension);
