/*
 * Carries one store's VAT, USN and an optional ready-made tax figure.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record ProductReportTaxInput(
    MarketplaceKind Marketplace,
    string StoreId,
    decimal Vat,
    decimal Usn,
    decimal? ReadyTax = null);
