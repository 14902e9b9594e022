/*
 * Immutable records pairing imported product metadata with any unmatched headers, plus a
 * field-to-header column mapping.
 */
using System.Collections.Generic;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Services.SupplyExcel;

public sealed record SupplyTemplateImportColumn(string Field, string Header);

public sealed record SupplyProductSettingsImportResult(
	IReadOnlyList<SupplyProductExcelMetadata> Items,
	IReadOnlyList<string> UnmatchedHeaders);
