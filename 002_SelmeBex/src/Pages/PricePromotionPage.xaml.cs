/*
 * Shows a table of price-monitoring targets whose cells are built in code rather than in XAML. The
 * constructor puts one converter template under six template keys in the table's CellTemplates, so
 * each cell of those kinds goes through CreateCell, which picks a builder by the cell's
 * TemplateKey. Product rows get a composite cell with marketplace badges, a link, a sizes toggle,
 * an image, refresh and error state, and an actions flyout. Price and discount cells get a
 * NumberBox that passes the new value to the view model. All bindings have no Source, so they
 * resolve against the cell's DataContext, a PriceMonitoringCell, through paths such as "Row.*",
 * "Size.*" and "Width".
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using SelmeBex.Controls.DataTable;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.Pages;

public sealed partial class PricePromotionPage : Page
{
    private bool _isPreparingEditor;
    /// <summary>
    /// Set on the first Loaded and never cleared, so it holds for the lifetime of this page
    /// instance.
    /// </summary>
    private bool _initialized;

    public PricePromotionPage(PriceMonitoringViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        // The cells are built by the factories below.
        var cellTemplate = DataTableCellElementConverter.CreateTemplate(CellConverterKey, (cell, _) => CreateCell((PriceMonitoringCell)cell));
        // The dictionary is created only when the table has none; entries already in it stay, and
        // only the six keys below are overwritten.
        var cellTemplates = PriceTable.CellTemplates ??= new ResourceDictionary();
        // These keys must match the arms in CreateCell; a listed key with no matching arm gives a
        // null cell.
        foreach (var key in new[] { "price_product", "price_current", "price_discount", "size_product", "size_current", "size_discount" })
        {
            cellTemplates[key] = cellTemplate;
        }

        // Hands the view model to the table as its host, before any data is loaded.
        PriceTable.Host = viewModel;
        Loaded += async (_, _) =>
        {
            // Loaded can fire again when the page comes back; the targets are loaded once.
            if (_initialized) return;
            _initialized = true;
            // Awaited in sequence, so InitializeAsync starts only after the layout load has
            // finished.
            await ViewModel.LoadTableLayoutAsync();
            await ViewModel.InitializeAsync();
        };
    }

    public PriceMonitoringViewModel ViewModel { get; }

    /// <summary>
    /// Refreshes every target at once; the per-row refresh is in the row actions flyout.
    /// </summary>
    private async void OnRefreshButtonClick(object sender, RoutedEventArgs e) => await ViewModel.CollectAllAsync();

    /// <summary>
    /// One shared key for all six templates; CreateCell tells the kinds apart by TemplateKey.
    /// </summary>
    private const string CellConverterKey = "PricePromotionPageCellConverter";

    /// <summary>
    /// Строит ячейку по ключу шаблона: строки товара и строки размеров; в ячейках цены до скидки и
    /// скидки вводится новое значение для маркетплейса.
    /// </summary>
    private Grid? CreateCell(PriceMonitoringCell cell) => cell.TemplateKey switch
    {
        "price_product" => CreateProductCell(),
        "price_current" => WithPriceEditor(CreateBasePriceCell(), value => ViewModel.SetProductBasePriceAsync(cell.Row, value)),
        "price_discount" => WithPriceEditor(CreateDiscountPercentCell(), value => ViewModel.SetProductDiscountAsync(cell.Row, value)),
        "size_product" => CreateTextCell("Size.Label"),
        "size_current" => WithPriceEditor(CreateTextCell("Size.BasePriceText"), value => ViewModel.SetSizeBasePriceAsync(cell.Row, cell.Size!, value)),
        "size_discount" => WithPriceEditor(CreateTextCell("Size.DiscountPercentText"), value => ViewModel.SetSizeDiscountAsync(cell.Row, cell.Size!, value)),
        _ => null
    };

    /// <summary>
    /// NumberBox commits on Enter or when it loses focus; the value is sent, then the box is
    /// cleared (the NaN it gets then sends nothing).
    /// </summary>
    private static Grid WithPriceEditor(Grid cell, Func<decimal, System.Threading.Tasks.Task> send)
    {
        var editor = new NumberBox { PlaceholderText = "Новое", MinWidth = 72 };
        editor.ValueChanged += async (box, args) =>
        {
            // Skips NaN, which comes from an emptied box and from the reset on the next line, so
            // each typed value is sent once.
            if (double.IsNaN(args.NewValue)) return;
            // Clearing re-enters this handler with NaN, which returns at once. Example: typing
            // 1500 and pressing Enter empties the box, then sends 1500m.
            box.Value = double.NaN;
            await send((decimal)args.NewValue);
        };
        // The existing text child stays in the default column 0, which is sized to its content;
        // the editor takes the star column 1.
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cell.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(editor, 1);
        cell.Children.Add(editor);
        return cell;
    }

    /// <summary>
    /// Resolves the row when the control is clicked, from the PriceMonitoringCell the element
    /// inherits as DataContext, so the handlers need no captured row.
    /// </summary>
    private static PriceMonitoringTargetRow RowOf(object sender)
        => ((PriceMonitoringCell)((FrameworkElement)sender).DataContext).Row;

    /// <summary>
    /// Действия строки: обновить замер, сменить поисковый запрос, удалить отслеживание.
    /// </summary>
    private Button CreateRowActionsButton()
    {
        var refresh = new Button { Content = "Обновить цену" };
        // Refreshes only this row, unlike the page-wide refresh button.
        refresh.Click += async (sender, _) => await ViewModel.CollectAsync(RowOf(sender));

        var keyword = new TextBox { Header = "Поисковый запрос" };
        // OneTime binding, so typing never writes back to the target; the save button reads
        // keyword.Text directly.
        keyword.SetBinding(TextBox.TextProperty, CreateBinding("Row.Target.Keyword", BindingMode.OneTime));
        var saveKeyword = new Button { Content = "Изменить запрос" };
        saveKeyword.Click += async (sender, _) => await ViewModel.SetKeywordAsync(RowOf(sender), keyword.Text);
        var keywordArea = new StackPanel { Spacing = 4 };
        keywordArea.Children.Add(keyword);
        keywordArea.Children.Add(saveKeyword);
        // The keyword editor is shown only for rows where IsKeywordTarget is true.
        keywordArea.SetBinding(
            UIElement.VisibilityProperty,
            CreateBinding("Row.IsKeywordTarget", BindingMode.OneTime, BooleanToVisibility));

        var delete = new Button { Content = "Удалить отслеживание" };
        delete.Click += async (sender, _) => await ViewModel.DeleteAsync(RowOf(sender));

        var actions = new StackPanel { Spacing = 8 };
        actions.Children.Add(refresh);
        actions.Children.Add(keywordArea);
        actions.Children.Add(delete);
        // Compact icon button; the three actions open in its flyout.
        return new Button
        {
            Content = new FontIcon { Glyph = "\uE712" },
            Flyout = new Flyout { Content = actions },
        };
    }

    /// <summary>
    /// A single stateless converter instance shared by every binding on the page.
    /// </summary>
    private static readonly IValueConverter BooleanToVisibility = new BooleanToVisibilityConverter();

    /// <summary>
    /// Ячейка с процентом скидки строки.
    /// </summary>
    private static Grid CreateDiscountPercentCell()
        => CreateTextCell("Row.DiscountPercentText");

    /// <summary>
    /// Ячейка с базовой ценой строки.
    /// </summary>
    private static Grid CreateBasePriceCell()
        => CreateTextCell("Row.BasePriceText");

    /// <summary>
    /// Builds a plain text cell; the content is bound once, but the width follows the cell's Width,
    /// so resizing a column still resizes existing cells.
    /// </summary>
    private static Grid CreateTextCell(string textPath)
    {
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, CreateBinding(textPath, BindingMode.OneTime));

        var cell = new Grid();
        cell.Children.Add(text);
        cell.SetBinding(FrameworkElement.WidthProperty, CreateBinding("Width", BindingMode.OneWay));
        return cell;
    }

    /// <summary>
    /// Ячейка товара: значки маркетплейса, ссылка на карточку, размеры, изображение, обновление и ошибка.
    /// </summary>
    private Grid CreateProductCell()
    {
        var statusArea = new Grid();
        // The tooltip over the whole product area shows the row's refresh status text.
        statusArea.SetBinding(ToolTipService.ToolTipProperty, CreateBinding("Row.RefreshStatusText", BindingMode.OneTime));

        var wildberriesBadge = new Border { Child = new TextBlock { Text = "WB" } };
        wildberriesBadge.SetBinding(
            UIElement.VisibilityProperty,
            CreateBinding("Row.IsWildberriesBadgeVisible", BindingMode.OneTime, BooleanToVisibility));

        var ozonBadge = new Border { Child = new TextBlock { Text = "Ozon" } };
        ozonBadge.SetBinding(
            UIElement.VisibilityProperty,
            CreateBinding("Row.IsOzonBadgeVisible", BindingMode.OneTime, BooleanToVisibility));

        var articles = new TextBlock();
        articles.SetBinding(TextBlock.TextProperty, CreateBinding("Row.ArticlesText", BindingMode.OneTime));
        articles.SetBinding(ToolTipService.ToolTipProperty, CreateBinding("Row.ArticlesText", BindingMode.OneTime));

        var productLink = new HyperlinkButton { Content = articles };
        // The articles text is the link content, and clicking it opens ProductPageUri.
        productLink.SetBinding(HyperlinkButton.NavigateUriProperty, CreateBinding("Row.ProductPageUri", BindingMode.OneTime));
        productLink.SetBinding(ToolTipService.ToolTipProperty, CreateBinding("Row.ProductName", BindingMode.OneTime));

        var sizesGlyph = new FontIcon();
        // OneWay, unlike most bindings here, so the glyph follows later changes, such as the size
        // rows being toggled.
        sizesGlyph.SetBinding(FontIcon.GlyphProperty, CreateBinding("Row.SizesGlyph", BindingMode.OneWay));

        var sizesText = new TextBlock();
        sizesText.SetBinding(TextBlock.TextProperty, CreateBinding("Row.SizesText", BindingMode.OneTime));

        var sizesContent = new StackPanel { Orientation = Orientation.Horizontal };
        sizesContent.Children.Add(sizesGlyph);
        sizesContent.Children.Add(sizesText);

        var sizesButton = new Button { Content = sizesContent };
        sizesButton.SetBinding(ToolTipService.ToolTipProperty, CreateBinding("Row.SizesTooltip", BindingMode.OneWay));
        sizesButton.SetBinding(
            UIElement.VisibilityProperty,
            CreateBinding("Row.HasSizes", BindingMode.OneTime, BooleanToVisibility));
        // Expands or collapses the row's size rows in the view model; this is synchronous, not
        // awaited.
        sizesButton.Click += (sender, _) => ViewModel.ToggleSizeRows(RowOf(sender));

        var productName = new TextBlock();
        productName.SetBinding(TextBlock.TextProperty, CreateBinding("Row.ProductName", BindingMode.OneTime));

        var productImage = new Image();
        productImage.SetBinding(Image.SourceProperty, CreateBinding("Row.ImageUrl", BindingMode.OneTime));

        // A second Image is needed because one element can't be both in the cell and in the
        // tooltip; both bind the same ImageUrl.
        var productImagePreview = new Image();
        productImagePreview.SetBinding(Image.SourceProperty, CreateBinding("Row.ImageUrl", BindingMode.OneTime));
        ToolTipService.SetToolTip(productImage, productImagePreview);

        var refreshRing = new ProgressRing();
        // The spinner, error text and error icon use OneWay because these values change while the
        // row is refreshed.
        refreshRing.SetBinding(ProgressRing.IsActiveProperty, CreateBinding("Row.IsRefreshing", BindingMode.OneWay));

        var errorText = new TextBlock();
        errorText.SetBinding(TextBlock.TextProperty, CreateBinding("Row.ErrorText", BindingMode.OneWay));

        var errorButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE783" },
            Flyout = new Flyout { Content = errorText },
        };
        // The error button is collapsed unless ShowErrorIcon is true, and its flyout holds the
        // full error text.
        errorButton.SetBinding(
            UIElement.VisibilityProperty,
            CreateBinding("Row.ShowErrorIcon", BindingMode.OneWay, BooleanToVisibility));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(wildberriesBadge);
        content.Children.Add(ozonBadge);
        content.Children.Add(productLink);
        content.Children.Add(sizesButton);
        content.Children.Add(productName);
        content.Children.Add(productImage);
        content.Children.Add(refreshRing);
        content.Children.Add(errorButton);
        // Each product cell builds its own actions button, with separate flyout controls.
        content.Children.Add(CreateRowActionsButton());
        statusArea.Children.Add(content);

        var cell = new Grid();
        cell.Children.Add(statusArea);
        // Keeps the product cell as wide as its column, the same as the text cells.
        cell.SetBinding(FrameworkElement.WidthProperty, CreateBinding("Width", BindingMode.OneWay));
        return cell;
    }

    /// <summary>
    /// Shared binding factory: the path is relative to the DataContext, and with a null converter
    /// the value passes through unchanged.
    /// </summary>
    private static Binding CreateBinding(string path, BindingMode mode, IValueConverter? converter = null)
        => new()
        {
            Path = new PropertyPath(path),
            Mode = mode,
            Converter = converter,
        };

    private sealed partial class BooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boolean true gives Visible; false, null or any other value collapses the element.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, string language)
            => value is true ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Maps back only Visible to true; Collapsed gives false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => value is Visibility.Visible;
    }
}
