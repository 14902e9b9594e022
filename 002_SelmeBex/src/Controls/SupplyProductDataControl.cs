/*
 * Builds in code a toolbar and a DataTableView over SupplyProductDataViewModel. Toolbar buttons
 * run through Action and Run, so an exception from any of them becomes a status-line message
 * through ReportError instead of escaping an async handler. The view model drives the view back.
 * Status and SelectedSheet changes, a blanket "" change and any change to the Sheets collection
 * call Refresh. Refresh resets the status text, the visibility of the sheet buttons and the
 * selected tab. NoticeRaised opens a dialog. Cell templates are parsed from XAML strings once, in
 * the constructor. File export and import use Windows pickers tied to the main window handle.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using SelmeBex.Controls.DataTable;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.ViewModels;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SelmeBex.Controls;

/// <summary>
/// The product settings workbook of supplies: one sheet at a time in a table, the sheet tabs and
/// their own templates and columns, saving the template, and the workbook downloaded and uploaded.
/// </summary>
public sealed class SupplyProductDataControl : UserControl
{
    // Cells of the sheet table, by the template key SupplyProductDataTableColumns gives each field.
    private const string ProductCellXaml =
        "<StackPanel><TextBlock Text=\"{Binding Row.DisplayName}\" TextTrimming=\"CharacterEllipsis\"/>" +
        "<TextBlock Text=\"{Binding Row.ArticleText}\"/><TextBlock Text=\"{Binding Row.SizeText}\"/></StackPanel>";

    /// <summary>
    /// The converter is found by StaticResource key when the template loads, so that key has to be
    /// reachable from the cell's resources.
    /// </summary>
    private const string PhotoCellXaml =
        "<Image Height=\"40\" Source=\"{Binding Row.PhotoUrl, Converter={StaticResource ProductPhotoImageSourceConverter}}\"/>";

    /// <summary>
    /// Read-only cells bind the cell item's DisplayText, not a Row property.
    /// </summary>
    private const string ReadOnlyCellXaml = "<TextBlock Text=\"{Binding DisplayText}\" VerticalAlignment=\"Center\"/>";

    /// <summary>
    /// Also used for the price column. The two-way binding writes each edit back into the cell's
    /// Value.
    /// </summary>
    private const string TextCellXaml =
        "<TextBox Text=\"{Binding Value, Mode=TwoWay}\" PlaceholderText=\"{Binding Placeholder}\"/>";

    /// <summary>
    /// The check box can be changed only while IsFlagEditable is true, and its tooltip explains the
    /// flag.
    /// </summary>
    private const string FlagCellXaml =
        "<CheckBox IsChecked=\"{Binding IsChecked, Mode=TwoWay}\" IsEnabled=\"{Binding IsFlagEditable}\" " +
        "ToolTipService.ToolTip=\"{Binding FlagToolTip}\" Content=\"{Binding FlagText}\"/>";

    /// <summary>
    /// A field because both the toolbar and Refresh use it.
    /// </summary>
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    public SupplyProductDataControl(SupplyProductDataViewModel viewModel)
    {
        ViewModel = viewModel;
        var sheets = new ComboBox { MinWidth = 220, ItemsSource = viewModel.Sheets, DisplayMemberPath = nameof(SupplySheetTab.Title) };
        sheets.SelectionChanged += (_, _) =>
        {
            // Refresh also sets SelectedItem, which raises this handler again and calls
            // SelectSheet with the tab that is already selected.
            if (sheets.SelectedItem is SupplySheetTab tab) viewModel.SelectSheet(tab.Key);
        };
        var save = Action("Сохранить шаблон", () => viewModel.SaveAsync());
        var download = Action("Скачать шаблон", ExportAsync);
        var upload = Action("Загрузить шаблон", ImportAsync);
        var addSheet = Action("Добавить шаблон", async () =>
        {
            // A null title means the dialog was cancelled and nothing is added. An empty box
            // confirmed with the primary button passes an empty string.
            if (await AskTitleAsync("Новый шаблон", "") is { } title) viewModel.AddSheet(title);
        });
        var rename = Action("Переименовать", async () =>
        {
            if (await AskTitleAsync("Название шаблона", viewModel.SelectedSheetTitle) is { } title) viewModel.RenameSheet(title);
        });
        // Synchronous view-model calls are wrapped in a completed Task so they share Run's error
        // handling.
        var remove = Action("Удалить шаблон", () => { viewModel.RemoveSheet(); return Task.CompletedTask; });
        var reset = Action("Сбросить шаблон", () => { viewModel.ResetSelectedSheet(); return Task.CompletedTask; });
        var columns = new MenuFlyout();
        // The standard columns hidden on the selected sheet, then a column of the user's own.
        columns.Opening += (_, _) =>
        {
            // The menu is rebuilt on every opening, so it lists the columns hidden on whichever
            // sheet is selected at that moment.
            columns.Items.Clear();
            foreach (var column in viewModel.HiddenColumns)
            {
                var item = new MenuFlyoutItem { Text = column.Title };
                item.Click += (_, _) => viewModel.AddStandardColumn(column.Field);
                columns.Items.Add(item);
            }
            // The separator is added only when at least one hidden column comes before the
            // custom-column item.
            if (columns.Items.Count > 0) columns.Items.Add(new MenuFlyoutSeparator());
            var custom = new MenuFlyoutItem { Text = "Свой столбец…" };
            custom.Click += Run(async () =>
            {
                if (await AskTitleAsync("Новый столбец", "") is { } title) viewModel.AddCustomColumn(title);
            });
            columns.Items.Add(custom);
        };
        var addColumn = new Button { Content = "Добавить столбец", Flyout = columns };
        var table = new DataTableView { Model = viewModel.Table, Host = viewModel.TableSection, ShowSearch = true };
        table.CellTemplates = new ResourceDictionary
        {
            [SupplyProductDataTableColumns.ProductTemplate] = CellTemplate(ProductCellXaml),
            [SupplyProductDataTableColumns.PhotoTemplate] = CellTemplate(PhotoCellXaml),
            [SupplyProductDataTableColumns.ReadOnlyTemplate] = CellTemplate(ReadOnlyCellXaml),
            [SupplyProductDataTableColumns.TextTemplate] = CellTemplate(TextCellXaml),
            [SupplyProductDataTableColumns.PriceTemplate] = CellTemplate(TextCellXaml),
            [SupplyProductDataTableColumns.FlagTemplate] = CellTemplate(FlagCellXaml),
        };

        void Refresh()
        {
            _status.Text = viewModel.Status;
            // Rename and remove share the visibility for custom sheets, while reset uses the one
            // for standard sheets.
            rename.Visibility = remove.Visibility = viewModel.CustomSheetActionsVisibility;
            reset.Visibility = viewModel.StandardSheetActionsVisibility;
            // A sheet added or removed changes the selected tab without the picker.
            sheets.SelectedItem = viewModel.Sheets.FirstOrDefault(tab => tab.IsSelected);
        }
        viewModel.PropertyChanged += (_, args) =>
        {
            // An empty property name means every property changed, per the INotifyPropertyChanged
            // convention.
            if (args.PropertyName is nameof(SupplyProductDataViewModel.Status) or nameof(SupplyProductDataViewModel.SelectedSheet) or "") Refresh();
        };
        viewModel.Sheets.CollectionChanged += (_, _) => Refresh();
        viewModel.NoticeRaised += async (_, notice) =>
        {
            try
            {
                // If the dialog cannot be shown, ShowAsync throws and the notice text goes to the
                // status line instead.
                await new ContentDialog { XamlRoot = XamlRoot, Title = notice.Title, Content = new TextBlock { Text = notice.Message, TextWrapping = TextWrapping.Wrap }, CloseButtonText = "Понятно" }.ShowAsync();
            }
            catch (Exception) { viewModel.ReportError(notice.Message); }
        };
        // The first call makes the toolbar match the view model before any event arrives.
        Refresh();

        var toolbar = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 8, Children = { sheets, addSheet, rename, remove, addColumn, reset, save, download, upload, _status } };
        var root = new Grid { RowSpacing = 8 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The table sits in the star row and fills the height left under the toolbar.
        Grid.SetRow(table, 1);
        root.Children.Add(toolbar);
        root.Children.Add(table);
        Content = root;
    }

    public SupplyProductDataViewModel ViewModel { get; }

    /// <summary>
    /// Each cell is wrapped in a Grid whose Width binds to the cell item's Width, which keeps cells
    /// in line with their columns. The default XAML namespace is declared here because
    /// XamlReader.Load needs it on the root element.
    /// </summary>
    private static DataTemplate CellTemplate(string content) => (DataTemplate)XamlReader.Load(
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid Width=\"{Binding Width}\">" + content + "</Grid></DataTemplate>");

    private Button Action(string text, Func<Task> action)
    {
        var button = new Button { Content = text };
        button.Click += Run(action);
        return button;
    }

    // A failed action shows its message in the status line, as saving the template does.
    private RoutedEventHandler Run(Func<Task> action) => async (_, _) =>
    {
        try { await action(); }
        catch (Exception error) { ViewModel.ReportError(error.Message); }
    };

    private async Task ExportAsync()
    {
        // The extension is stripped from the suggested name because the file type choice adds
        // .xlsx.
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.Downloads,
            SuggestedFileName = Path.GetFileNameWithoutExtension(ViewModel.TemplateFileName),
        };
        picker.FileTypeChoices.Add("Книга Excel", [".xlsx"]);
        // A desktop app's picker needs its owner window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        // A cancelled picker returns null, and the export stops without touching any file.
        if (await picker.PickSaveFileAsync() is not { } file) return;
        await using var stream = await file.OpenStreamForWriteAsync();
        // An existing file is cut first, so a shorter workbook leaves none of the old bytes behind.
        stream.SetLength(0);
        await ViewModel.ExportTemplateAsync(stream, file.Name);
    }

    private async Task ImportAsync()
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.Downloads, FileTypeFilter = { ".xlsx" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        // Nothing is imported when the picker is cancelled.
        if (await picker.PickSingleFileAsync() is { } file) await ViewModel.ImportTemplateAsync(file);
    }

    private async Task<string?> AskTitleAsync(string caption, string text)
    {
        var box = new TextBox { Header = "Название", Text = text, MinWidth = 320 };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = caption,
            Content = box,
            PrimaryButtonText = "Готово",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Returns the text as typed, untrimmed, or null when the dialog closes any other way than
        // through the primary button.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text : null;
    }
}
