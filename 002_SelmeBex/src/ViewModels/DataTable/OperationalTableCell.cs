/*
 * View-model for one cell of an operational table. It holds display data set at creation: help
 * text, a total flag, order and article text, a marketplace badge, signals and a photo. It can
 * also be linked to a separate details row through AttachDetailsRow. Once linked, ToggleDetails
 * flips that row's expansion, and the row's IsExpanded notifications are passed on so the caption,
 * glyph and automation name bindings refresh.
 */
namespace SelmeBex.ViewModels.DataTable;

public sealed class OperationalTableCell : DataTableCell
{
    private DataTableRow? _detailsRow;
    public string HelpText { get; init; } = "";
    public bool HasHelp => HelpText.Length > 0;
    public bool IsTotal { get; init; }

    public string OrdersText { get; init; } = "";
    public string ArticleText { get; init; } = "";

    public string MarketplaceShortName { get; init; } = "";
    public IReadOnlyList<string> Signals { get; init; } = Array.Empty<string>();
    public bool HasSignals => Signals.Count > 0;

    public string PhotoUrl { get; init; } = "";
    public bool HasPhoto => PhotoUrl.Length > 0;

    /// <summary>
    /// A cell with help text reports IsDrawn as false, and a cell without help text reports true.
    /// </summary>
    public override bool IsDrawn => !HasHelp;
    public override bool IsTextBold => IsTotal;

    /// <summary>
    /// Until a details row is attached, the caption stays "Подробнее". It switches to "Свернуть"
    /// only while the attached row is expanded.
    /// </summary>
    public string DetailsCaption => _detailsRow?.IsExpanded == true ? "Свернуть" : "Подробнее";
    public string DetailsGlyph => _detailsRow?.ExpansionGlyph ?? "\uE76C";
    /// <summary>
    /// The accessible name pairs the caption with the cell text, for example "Подробнее: " followed
    /// by Text.
    /// </summary>
    public string DetailsAutomationName => DetailsCaption + ": " + Text;

    public Microsoft.UI.Xaml.Visibility WbVisibility =>
        MarketplaceShortName == "WB" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public Microsoft.UI.Xaml.Visibility OzonVisibility =>
        MarketplaceShortName == "Ozon" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    /// <summary>
    /// The generic badge appears only for a non-empty name other than "WB" and "Ozon". So at most
    /// one of the three marketplace visibilities is Visible, and none is when the name is empty.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility MarketplaceVisibility =>
        MarketplaceShortName.Length > 0 && MarketplaceShortName is not ("WB" or "Ozon")
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Windows.UI.Text.FontWeight TextWeight => IsTotal ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;

    /// <summary>
    /// These comment-editing values are init-only, and this class only stores them.
    /// </summary>
    public bool CanEditComment { get; init; }
    public string CommentProductKey { get; init; } = "";
    public string CommentProductName { get; init; } = "";
    public string CommentEditorText { get; init; } = "";
    public DateOnly? CommentPeriodFrom { get; init; }

    /// <summary>
    /// Call this before ToggleDetails, which does nothing while no row is linked.
    /// </summary>
    public void AttachDetailsRow(DataTableRow row)
    {
        _detailsRow = row;
        row.PropertyChanged += (_, args) =>
        {
            // DetailsCaption, DetailsGlyph and DetailsAutomationName are computed from the row, so
            // they raise no notifications of their own. They are re-raised here whenever
            // IsExpanded changes.
            if (args.PropertyName == nameof(DataTableRow.IsExpanded))
            {
                OnPropertyChanged(nameof(DetailsCaption));
                OnPropertyChanged(nameof(DetailsGlyph));
                OnPropertyChanged(nameof(DetailsAutomationName));
            }
        };
    }
    public void ToggleDetails()
    {
        if (_detailsRow is not null)
            _detailsRow.IsExpanded = !_detailsRow.IsExpanded;
    }
}
