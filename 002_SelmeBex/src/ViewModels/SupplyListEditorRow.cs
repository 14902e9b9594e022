/*
 * Wraps an accepted supply for a costs list, turning its number, dates and quantity into display
 * text and keeping a priced-goods summary. The supply and store fields are init-only, so only
 * UpdateCostsSummary changes what the row shows, and it raises a change notification only when the
 * summary text actually changes.
 */
using System.ComponentModel;
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Supplies;

namespace SelmeBex.ViewModels;

/// <summary>
/// One accepted supply in the costs list, with the count of its goods that already have a price.
/// </summary>
public sealed class SupplyListEditorRow : INotifyPropertyChanged
{
    private string _costsText = "—";

    public required AcceptedSupply Supply { get; init; }
    public string StoreId { get; init; } = "";
    public string StoreName { get; init; } = "";
    public MarketplaceKind? Marketplace { get; init; }

    public long SupplyId => Supply.SupplyId;
    public bool IsOzon => Marketplace == MarketplaceKind.Ozon;
    /// <summary>
    /// A blank number falls back to the numeric supply id.
    /// </summary>
    public string SupplyNumberText => string.IsNullOrWhiteSpace(Supply.Number)
        ? Supply.SupplyId.ToString("0", CultureInfo.InvariantCulture)
        : Supply.Number.Trim();
    public string FactDateText => DateText(Supply.FactDate);
    public string CreateDateText => DateText(Supply.CreateDate);
    public string WarehouseName => Supply.WarehouseName;
    public string QuantityText => Supply.AcceptedQuantity.ToString("N0", CultureInfo.CurrentCulture);
    public string CostsText => _costsText;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An unknown total (zero) shows just the priced count.
    /// </summary>
    public void UpdateCostsSummary(int priced, int total)
    {
        // For example, priced 3 and total 10 give "3 из 10"; total 0 and priced 2 give "2"; total
        // 0 and priced 0 give the dash.
        var text = total > 0
            ? $"{priced:N0} из {total:N0}"
            : priced > 0 ? priced.ToString("N0", CultureInfo.CurrentCulture) : "—";
        if (text == _costsText) return;
        _costsText = text;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CostsText)));
    }

    private static string DateText(DateOnly? date) =>
        date?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "—";
}
