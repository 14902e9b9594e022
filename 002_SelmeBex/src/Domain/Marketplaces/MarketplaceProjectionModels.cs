/*
 * Holds the inputs for a profitability projection (unit costs, external expenses and their
 * allocation basis, settings, catalog and product models), along with a per-product inventory
 * snapshot. Properties marked JsonIgnore are left out of serialized JSON. SettingsFor picks
 * per-store settings and falls back to the global Settings.
 */
using System.Text.Json.Serialization;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceProfitabilityContext
{
    [JsonIgnore]
    public bool UseWbWorkbookRules { get; init; }

    [JsonIgnore]
    public IReadOnlyDictionary<string, decimal> WbSelfBuyoutTotals { get; init; } =
        new Dictionary<string, decimal>();

    [JsonIgnore]
    public IReadOnlyCollection<WbSelfBuyoutQuantityAllocation> WbSelfBuyoutQuantities { get; init; } = [];

    public IReadOnlyCollection<UnitCostEntry> UnitCosts { get; init; } = [];

    public IReadOnlyCollection<ExternalExpenseEntry> ExternalExpenses { get; init; } = [];

    public IReadOnlyCollection<ExternalExpenseAllocationBasisRow> ExternalExpenseAllocationBasis { get; init; } = [];

    public ProfitabilitySettings Settings { get; init; } = new();

    public IReadOnlyDictionary<string, ProfitabilitySettings> StoreSettings { get; init; } =
        new Dictionary<string, ProfitabilitySettings>(StringComparer.Ordinal);

    public IReadOnlyCollection<ProfitabilityCatalogProduct> ProductCatalog { get; init; } = [];

    public IReadOnlyCollection<OzonProductModel> OzonModels { get; init; } = [];

    /// <summary>
    /// A blank or unknown storeId returns Settings. The default dictionary compares ordinally, so
    /// "A1" and "a1" are different stores.
    /// </summary>
    public ProfitabilitySettings SettingsFor(string storeId) =>
        string.IsNullOrWhiteSpace(storeId) || !StoreSettings.TryGetValue(storeId, out var settings)
            ? Settings
            : settings;
}

public sealed record MarketplaceInventoryPosition
{
    public string StoreId { get; init; } = "";

    public string ProductId { get; init; } = "";

    public string VendorCode { get; init; } = "";

    public string ProductName { get; init; } = "";

    public int MarketplaceUnits { get; init; }

    public int OwnUnits { get; init; }

    /// <summary>
    /// The FBS and FBO unit splits are kept out of serialized output, while the other unit counts
    /// and capitalizations are written.
    /// </summary>
    [JsonIgnore]
    public int FbsUnits { get; init; }

    [JsonIgnore]
    public int FboUnits { get; init; }

    public int InWayToClientUnits { get; init; }

    public int InWayFromClientUnits { get; init; }

    public decimal MarketplaceCapitalization { get; init; }

    public decimal OwnCapitalization { get; init; }
}
