using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using SelmeBex.Controls.DataTable;
using Microsoft.UI.Xaml.Media;
using SelmeBex.Controls.Operational;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.Pages;

public sealed partial class OperationalPage
{
    private const string CellConverterKey = "OperationalPageCellConverter";

    /// <summary>
    /// Ячейки таблицы строит код ниже (как на странице цен): шаблоны по ключам ячеек и шаблоны
    /// таблицы по умолчанию передают ячейку конвертеру, а он возвращает готовый элемент.
    /// </summary>
    private void RegisterCellTemplates()
    {
        // The parameter "frozen" marks the table's default template for the frozen columns.
        FrameworkElement Create(DataTableCell cell, string? parameter) => CreateCell((OperationalTableCell)cell, parameter == "frozen");
        // One template serves the four keyed cells and the scrolling default. Only the frozen
        // default differs, by its "frozen" parameter.
        var cellTemplate = DataTableCellElementConverter.CreateTemplate(CellConverterKey, Create);
        // Reuses a dictionary the table may already have, so other entries survive and only these
        // four keys are overwritten.
        var cellTemplates = OperationalTable.CellTemplates ??= new ResourceDictionary();
        foreach (var key in new[] { "operational_product", "operational_comment", "operational_summary", "operational_component_name" })
        {
            cellTemplates[key] = cellTemplate;
        }

        OperationalTable.FrozenCellTemplate = DataTableCellElementConverter.CreateTemplate(CellConverterKey, Create, "frozen");
        OperationalTable.CellTemplate = cellTemplate;
    }

    /// <summary>
    /// Ячейка без ключа в закреплённой части — название показателя с пояснением, в прокручиваемой —
    /// значение периода.
    /// </summary>
    private Grid CreateCell(OperationalTableCell cell, bool frozen) => cell.TemplateKey switch
    {
        "operational_product" => CreateProductCell(cell),
        "operational_comment" when cell.CanEditComment => CreateCommentCell(cell),
        "operational_summary" => CreateSummaryCell(cell),
        "operational_component_name" => CreateNameCell(cell),
        _ => frozen ? CreateNameCell(cell) : CreateCellFrame(cell, CreateText(cell.Text))
    };

    /// <summary>
    /// Карточка товара или группы: фото, название, артикул, значки маркетплейса и сигналов, кнопка,
    /// которая открывает и закрывает строки показателей карточки.
    /// </summary>
    private static Grid CreateProductCell(OperationalTableCell cell)
    {
        // The image stays in column 0 and is collapsed without a photo, so the texts column then
        // starts at the left edge.
        var photo = new Image
        {
            Width = 40,
            Height = 40,
            Stretch = Stretch.UniformToFill,
            Visibility = cell.HasPhoto ? Visibility.Visible : Visibility.Collapsed,
        };
        // The source resolves PhotoUrl on the cell, which is the DataContext, through the
        // application-wide converter resource.
        photo.SetBinding(Image.SourceProperty, new Binding
        {
            Path = new PropertyPath(nameof(OperationalTableCell.PhotoUrl)),
            Converter = (IValueConverter)Application.Current.Resources["ProductPhotoImageSourceConverter"],
        });

        var name = CreateText(cell.Text);
        name.FontWeight = cell.TextWeight;
        ToolTipService.SetToolTip(name, cell.Text);
        var article = CreateText(cell.ArticleText);
        article.FontSize = 12;
        article.Opacity = 0.7;
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name, article } };

        // The tooltip below is set even when the icon is collapsed, so an empty signal list only
        // yields an empty tooltip string.
        var signals = new FontIcon
        {
            Glyph = "\uE7BA",
            FontSize = 12,
            Visibility = cell.HasSignals ? Visibility.Visible : Visibility.Collapsed,
        };
        ToolTipService.SetToolTip(signals, string.Join("\n", cell.Signals));
        var badges = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children =
            {
                new Border { Visibility = cell.WbVisibility, Child = new TextBlock { FontSize = 11, Text = "WB" } },
                new Border { Visibility = cell.OzonVisibility, Child = new TextBlock { FontSize = 11, Text = "Ozon" } },
                signals,
            },
        };

        var glyph = new FontIcon { FontSize = 12 };
        // Glyph, caption and automation name are bound, not set once, so they follow the cell when
        // ToggleDetails switches the details state.
        glyph.SetBinding(FontIcon.GlyphProperty, CreateBinding(nameof(OperationalTableCell.DetailsGlyph)));
        var caption = new TextBlock { FontSize = 12 };
        caption.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(OperationalTableCell.DetailsCaption)));
        var details = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { glyph, caption } },
        };
        details.SetBinding(AutomationProperties.NameProperty, CreateBinding(nameof(OperationalTableCell.DetailsAutomationName)));
        details.Click += (_, _) => cell.ToggleDetails();

        // Column layout: photo at auto width, texts filling the rest, then badges and the details
        // button at auto width.
        var content = new Grid { ColumnSpacing = 8 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(texts, 1);
        Grid.SetColumn(badges, 2);
        Grid.SetColumn(details, 3);
        content.Children.Add(photo);
        content.Children.Add(texts);
        content.Children.Add(badges);
        content.Children.Add(details);
        return CreateCellFrame(cell, content);
    }

    /// <summary>
    /// Комментарий к периоду товара: текст сохраняется, когда поле теряет фокус после правки; пустой
    /// текст удаляет комментарий.
    /// </summary>
    private Grid CreateCommentCell(OperationalTableCell cell)
    {
        var editor = new TextBox
        {
            Text = cell.CommentEditorText,
            PlaceholderText = "Комментарий",
            VerticalAlignment = VerticalAlignment.Center,
        };
        editor.LostFocus += async (_, _) =>
        {
            // Saving happens only when the text differs from the cell's text, so leaving the field
            // unchanged writes nothing. CommentPeriodFrom!.Value throws if the period is null, so
            // an editable comment cell must carry one.
            if (editor.Text != cell.CommentEditorText)
            {
                await ViewModel.SavePeriodCommentAsync(
                    cell.CommentProductKey, cell.CommentProductName, cell.CommentPeriodFrom!.Value, editor.Text);
            }
        };
        return CreateCellFrame(cell, editor);
    }

    /// <summary>
    /// Итог карточки: оборот и под ним число заказов.
    /// </summary>
    private static Grid CreateSummaryCell(OperationalTableCell cell)
    {
        var orders = CreateText(cell.OrdersText);
        orders.FontSize = 12;
        orders.Opacity = 0.7;
        var turnover = CreateText(cell.Text);
        turnover.FontWeight = cell.TextWeight;
        return CreateCellFrame(cell, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { turnover, orders } });
    }

    /// <summary>
    /// Название показателя или составляющей и кнопка «?» с его пояснением.
    /// </summary>
    private static Grid CreateNameCell(OperationalTableCell cell)
    {
        // The "?" button is collapsed when the metric has no help text, and the name then takes
        // the whole width.
        var help = new OperationalMetricHelpButton
        {
            Title = cell.Text,
            Explanation = cell.HelpText,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = cell.HasHelp ? Visibility.Visible : Visibility.Collapsed,
        };
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(help, 1);
        // The name stays in column 0, which takes the remaining width and is trimmed with an
        // ellipsis. The button keeps its auto width.
        content.Children.Add(CreateText(cell.Text));
        content.Children.Add(help);
        return CreateCellFrame(cell, content);
    }

    private static TextBlock CreateText(string text) => new()
    {
        Text = text,
        Padding = new Thickness(4, 0, 4, 0),
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// Общая рамка ячейки: ширина столбца, фон (пороги, выходные, неполный отрезок, тепловая карта)
    /// и подсказка.
    /// </summary>
    private static Grid CreateCellFrame(OperationalTableCell cell, UIElement content)
    {
        // The background is fixed when the element is built. The width is bound so that column
        // resizing reaches existing cells.
        var frame = new Grid { Background = cell.Background };
        frame.SetBinding(FrameworkElement.WidthProperty, CreateBinding(nameof(OperationalTableCell.Width)));
        // An empty tooltip is skipped so that hovering shows no blank popup.
        if (cell.ToolTip.Length > 0)
        {
            ToolTipService.SetToolTip(frame, cell.ToolTip);
        }

        frame.Children.Add(content);
        return frame;
    }

    /// <summary>
    /// The path resolves against the cell, the DataContext the converter gives the built element.
    /// </summary>
    private static Binding CreateBinding(string path) => new() { Path = new PropertyPath(path), Mode = BindingMode.OneWay };
}
