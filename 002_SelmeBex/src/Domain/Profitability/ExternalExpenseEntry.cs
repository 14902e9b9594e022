using System.Text.Json.Serialization;

namespace SelmeBex.Domain.Profitability;

public sealed record ExternalExpenseEntry
{
    private readonly IReadOnlyList<string> _vendorCodes = [];
    private readonly IReadOnlyList<string> _storeIds = [];

    public int Year { get; init; }

    public int Month { get; init; }

    public IReadOnlyList<string> VendorCodes
    {
        get => _vendorCodes;
        init => _vendorCodes = Clean(value);
    }

    public IReadOnlyList<string> StoreIds
    {
        get => _storeIds;
        init => _storeIds = Clean(value);
    }

    /// <summary>Single vendor-code view.</summary>
    [JsonIgnore]
    public string? VendorCode
    {
        // Null unless exactly one code is held.
        get => _vendorCodes.Count == 1 ? _vendorCodes[0] : null;
        // Writes the same backing list as VendorCodes, so whichever of the two is assigned last in
        // an initializer wins; null or blank leaves the list empty.
        init => _vendorCodes = Clean(value is null ? [] : [value]);
    }

    public string Category { get; init; } = "";

    public decimal Amount { get; init; }

    /// <summary>Manually entered accepted quantity for an owned-stock self-buyout expense.</summary>
    public int SelfBuyoutUnits { get; init; }

    /// <summary>Immutable WB-confirmed self-buyout document number. Never participates in manual overrides.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WbSelfBuyoutSrid { get; init; }

    /// <summary>True for a WB-confirmed self-buyout row. Such rows must never use manual override fields.</summary>
    [JsonIgnore]
    public bool IsWbSelfBuyout =>
        ExternalExpenseCategories.IsSelfBuyout(Category)
        && !string.IsNullOrWhiteSpace(WbSelfBuyoutSrid)
        && StoreIds.Count == 1;

    /// <summary>True for manually configured owned-stock self-buyout cost, not for WB storage.</summary>
    [JsonIgnore]
    public bool IsConfiguredSelfBuyout =>
        ExternalExpenseCategories.IsSelfBuyout(Category)
        && string.IsNullOrWhiteSpace(WbSelfBuyoutSrid)
        && SelfBuyoutUnits > 0
        && VendorCodes.Count == 1
        && StoreIds.Count == 1;

    /// <summary>True only for the synthetic total-profit line introduced by WB orders/financial reports.</summary>
    public bool IsAdvertisingBonus { get; init; }

    /// <summary>Facade-only marker for amounts that are not attributable to a single SKU.</summary>
    [JsonIgnore]
    public bool IsPeriodAmount { get; init; }

    /// <summary>
    /// A null list gives an empty list. Entries are trimmed, and null or blank ones are dropped, so
    /// [" a ", "", null] becomes ["a"].
    /// </summary>
    private static IReadOnlyList<string> Clean(IEnumerable<string>? codes)
        => codes?.Select(code => code?.Trim() ?? "").Where(code => code.Length > 0).ToArray() ?? [];
}
