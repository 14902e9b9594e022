/*
 * View-model for a product analytics table cell, acting either as a product cell or as a value
 * cell. A product cell shows a photo, a marketplace badge and an article line, and it may offer a
 * size expander. BindSizeRow links the size expander to a row when the size policy allows it, and
 * ToggleSizes flips that row's expansion. Expansion changes re-raise the glyph, tooltip and
 * accessible text so bindings stay current. The paired visibility properties make a cell show
 * either its product layout or its value layout, never both.
 */
using SelmeBex.Domain.Insights;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace SelmeBex.ViewModels.DataTable;

public sealed class ProductAnalyticsCell : DataTableCell
{
    private DataTableRow? _sizeRow;
    private int _sizeCount;
    public string PhotoUrl { get; init; } = "";
    public string MarketplaceShortName { get; init; } = "";
    public string ArticleLine { get; init; } = "";
    public bool IsProductCell { get; init; }
    public bool IsGroupCell { get; init; }
    /// <summary>
    /// Parts are joined with ". ". For example, Text "Shirt", ArticleLine "A1" and 3 bound sizes
    /// collapsed give "Shirt. A1. 3 размера. Показать размеры товара".
    /// </summary>
    public string AccessibleText => (ArticleLine.Length == 0 ? Text : Text + ". " + ArticleLine) + (HasSizes ? ". " + SizesText + ". " + SizesTooltip : "");
    public Visibility ArticleVisibility => ArticleLine.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    public bool HasSizes => _sizeRow is not null;
    /// <summary>
    /// Before BindSizeRow succeeds the count is 0, but HasSizes is then false and AccessibleText
    /// leaves this out.
    /// </summary>
    public string SizesText => $"{_sizeCount} {SizeWord(_sizeCount)}";
    public string SizesGlyph => _sizeRow?.ExpansionGlyph ?? "\uE76C";
    public string SizesTooltip => _sizeRow?.IsExpanded == true ? "Скрыть размеры товара" : "Показать размеры товара";

    internal void BindSizeRow(DataTableRow row, int sizeCount)
    {
        // Binding is refused for value cells, group cells and counts the policy rejects. In those
        // cases HasSizes stays false and ToggleSizes does nothing.
        if (!IsProductCell || IsGroupCell || !ProductAnalyticsSizePolicy.CanExpandSizes(sizeCount)) return;
        _sizeRow = row;
        _sizeCount = sizeCount;
        // The size glyph, tooltip and accessible text are derived from IsExpanded, so they are
        // re-notified here.
        row.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(DataTableRow.IsExpanded))
            {
                OnPropertyChanged(nameof(SizesGlyph));
                OnPropertyChanged(nameof(SizesTooltip));
                OnPropertyChanged(nameof(AccessibleText));
            }
        };
    }

    public void ToggleSizes()
    {
        if (_sizeRow is not null)
            _sizeRow.IsExpanded = !_sizeRow.IsExpanded;
    }

    /// <summary>
    /// Chooses the Russian plural form of the noun. Endings 11–14 always take the genitive plural,
    /// for example 12 and 113 give "размеров". Otherwise the last digit decides: 21 gives "размер",
    /// 3 and 42 give "размера", and 0, 5 and 17 give "размеров".
    /// </summary>
    private static string SizeWord(int count) => count % 100 is >= 11 and <= 14 ? "размеров" : (count % 10) switch
    {
        1 => "размер",
        2 or 3 or 4 => "размера",
        _ => "размеров"
    };

    public bool IsValueCell => !IsProductCell;
    /// <summary>
    /// Product cells report IsDrawn as false and value cells report true.
    /// </summary>
    public override bool IsDrawn => !IsProductCell;
    /// <summary>
    /// A 24-wide photo column is reserved only for a non-group product cell that has a photo or a
    /// marketplace name. Otherwise the column collapses to width 0.
    /// </summary>
    public bool HasProductIdentity => IsProductCell && !IsGroupCell && (PhotoUrl.Length > 0 || MarketplaceShortName.Length > 0);
    public GridLength PhotoColumnWidth => HasProductIdentity ? new GridLength(24) : new GridLength(0);
    public Visibility ProductVisibility => IsProductCell ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ValueVisibility => IsProductCell ? Visibility.Collapsed : Visibility.Visible;
    public Visibility WbVisibility => MarketplaceShortName == "WB" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OzonVisibility => MarketplaceShortName == "Ozon" ? Visibility.Visible : Visibility.Collapsed;
}
