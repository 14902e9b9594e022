/*
 * Edits costs in three modes: product costs, supply costs and external expenses. All three are
 * shown in one shared data table whose Host is switched to the view model's active section. The
 * constructor registers the cell templates and dialog item templates. Configure must attach a view
 * model before most handlers work, because RequireViewModel throws without one. Mode changes flow
 * both ways: the view model's ModeChanged checks the matching tab, and a checked tab writes
 * ModeIndex back. Import runs through a content dialog whose chosen file, template request and
 * status live in fields that are reset each time the dialog opens.
 */
using SelmeBex.Controls;
using SelmeBex.Controls.DataTable;
using SelmeBex.Domain.Profitability;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SelmeBex.Pages;

public sealed partial class CostsEditorView : UserControl
{
    /// <summary>
    /// Each toast stays visible for one 1.8-second interval, after which the single Tick hides it
    /// and stops the timer.
    /// </summary>
    private readonly DispatcherTimer _saveToastTimer = new() { Interval = TimeSpan.FromSeconds(1.8) };
    /// <summary>
    /// True only while SyncModeTabs checks a tab itself, so CostsModeTab_Checked does not echo that
    /// change back into ModeIndex.
    /// </summary>
    private bool _isSyncingMode;
    /// <summary>
    /// Workbook waiting to be imported; SetImportFile is the only writer and keeps the dialog's
    /// primary button enabled exactly when this is non-null.
    /// </summary>
    private StorageFile _importFile;
    /// <summary>
    /// Set by the template button inside the import dialog and read after ShowAsync returns, so the
    /// save picker opens only once the dialog has closed.
    /// </summary>
    private bool _saveTemplate;
    /// <summary>
    /// Blocks a second picker while one is already open, for example from a tap on the drop zone
    /// and a click landing together.
    /// </summary>
    private bool _isPickingImportFile;

    public CostsEditorView()
    {
        InitializeComponent();
        // The templates built in code join the keyed cell templates of the markup.
        var cellTemplates = CostsTable.CellTemplates ??= new ResourceDictionary();
        cellTemplates[CostsTableColumns.BarcodeBlankKey] = CreateCostCellTemplate();
        cellTemplates[CostsTableColumns.BarcodeUnitCostKey] = CreateUnitCostCellTemplate();
        cellTemplates[CostsTableColumns.BarcodeFulfillmentKey] = CreateFulfillmentCostCellTemplate();
        cellTemplates[CostsTableColumns.ExpenseAmountKey] = AmountCellTemplate;
        cellTemplates[CostsTableColumns.ExpenseCategoryKey] = CategoryCellTemplate;
        cellTemplates[CostsTableColumns.ExpenseMonthKey] = MonthCellTemplate;
        cellTemplates[CostsTableColumns.ExpenseSelfBuyoutUnitsKey] = SelfBuyoutUnitsCellTemplate;
        // One factory serves both supply cost columns; the property name tells each cell which
        // value of the row it edits.
        cellTemplates[CostsTableColumns.SupplyUnitCostKey] = CreateSupplyGoodCostCellTemplate(nameof(SupplyGoodEditorRow.UnitCost));
        cellTemplates[CostsTableColumns.SupplyFulfillmentKey] = CreateSupplyGoodCostCellTemplate(nameof(SupplyGoodEditorRow.FulfillmentCost));
        // The supply goods' cells are built by the factories in CostsEditorView.SupplyGoodCells.cs.
        var supplyGoodTemplate = DataTableCellElementConverter.CreateTemplate(CellConverterKey, (cell, _) => CreateCell((CostsTableCell)cell));
        foreach (var key in new[]
                 {
                     CostsTableColumns.SupplyProductKey, CostsTableColumns.SupplySizeKey,
                     CostsTableColumns.SupplyBarcodeKey, CostsTableColumns.SupplyQuantityKey
                 })
        {
            cellTemplates[key] = supplyGoodTemplate;
        }
        ExpenseStoresList.ItemTemplate = CreateStoreOptionTemplate();
        ExpenseArticlesList.ItemTemplate = CreateArticleOptionTemplate();
        _saveToastTimer.Tick += SaveToastTimer_Tick;
        // The Saved subscription is tied to Loaded and Unloaded, so toasts appear only while the
        // view is in the tree.
        Loaded += CostsEditorView_Loaded;
        Unloaded += CostsEditorView_Unloaded;
    }

    public CostsViewModel ViewModel { get; private set; }

    /// <summary>
    /// Must run before the view is used; ApplyMode needs the view model, and Bindings.Update pushes
    /// the new ViewModel into the compiled bindings.
    /// </summary>
    public void Configure(CostsViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        viewModel.ModeChanged += ViewModel_ModeChanged;
        ApplyMode();
        Bindings.Update();
    }

    /// <summary>
    /// The optional report rows are passed through unchanged, null included.
    /// </summary>
    public Task ReloadAsync(IReadOnlyCollection<ProfitabilityResultRow> reportItems = null)
        => RequireViewModel().ReloadAsync(reportItems);

    private void ViewModel_ModeChanged(object sender, EventArgs e)
        => ApplyMode();

    private void CostsEditorView_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
        {
            // Removing before adding keeps a single subscription when Loaded fires more than once.
            // This only happens if Configure ran before the view loaded.
            viewModel.Saved -= ViewModel_Saved;
            viewModel.Saved += ViewModel_Saved;
        }
    }

    private void CostsEditorView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Stopping the timer prevents a Tick from touching SaveToast after unload.
        _saveToastTimer.Stop();
        if (ViewModel is { } viewModel)
            viewModel.Saved -= ViewModel_Saved;
    }

    private void ViewModel_Saved(object sender, EventArgs e)
        => ShowSaveToast("Затраты сохранены");

    private void ShowSaveToast(string message)
    {
        // Stop then Start restarts the countdown, so a second save within 1.8 s keeps the toast up
        // for a full new interval.
        _saveToastTimer.Stop();
        SaveToastText.Text = message;
        SaveToast.Opacity = 1;
        _saveToastTimer.Start();
    }

    private void SaveToastTimer_Tick(object sender, object e)
    {
        _saveToastTimer.Stop();
        SaveToast.Opacity = 0;
    }

    private void ApplyMode()
    {
        var viewModel = RequireViewModel();
        // The tabs are synced first and the table host second, so the checked tab and the shown
        // section match after every mode change.
        SyncModeTabs(viewModel.ModeIndex);
        CostsTable.Host = viewModel.ActiveSection;
    }

    private void SyncModeTabs(int modeIndex)
    {
        // ModeIndex 1 selects the supply tab and 2 the external expenses tab; 0 and any other
        // value, negatives included, fall back to product costs.
        var target = modeIndex switch
        {
            1 => SupplyCostsTab,
            2 => ExternalExpensesTab,
            _ => ProductCostsTab
        };
        // An already checked tab needs no change, so the flag is left untouched.
        if (target.IsChecked == true)
            return;

        _isSyncingMode = true;
        target.IsChecked = true;
        _isSyncingMode = false;
    }

    private void CostsModeTab_Checked(object sender, RoutedEventArgs e)
    {
        // Each tab's Tag holds its mode index as text, e.g. "2" sets ModeIndex 2; a missing or
        // non-numeric Tag is ignored.
        if (_isSyncingMode ||
            ViewModel is null ||
            sender is not FrameworkElement { Tag: string raw } ||
            !int.TryParse(raw, out var modeIndex))
        {
            return;
        }

        ViewModel.ModeIndex = modeIndex;
    }

    /// <summary>
    /// Clicking the supply tab closes any open supply, which also happens when the tab is already
    /// selected.
    /// </summary>
    private void SupplyCostsTab_Click(object sender, RoutedEventArgs e)
        => ViewModel?.CloseSupply();

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
        => await RequireViewModel().SaveAsync();

    private async void ImportFromExcelButton_Click(object sender, RoutedEventArgs e)
    {
        // Fields are reset before each showing so a file, status or template request from an
        // earlier session cannot carry over.
        Bindings.Update();
        _saveTemplate = false;
        ShowImportStatus(string.Empty);
        SetImportFile(null);
        // ShowAsync returns only after the dialog closes, whether by a successful import, by Hide
        // from the template button or by cancel.
        var result = await ImportCostsDialog.ShowAsync();
        // A template request wins over the dialog result, because Hide closes the dialog without a
        // primary result.
        if (_saveTemplate)
        {
            _saveTemplate = false;
            await SaveTemplateAsync();
            return;
        }
        if (result is not ContentDialogResult.Primary)
            return;
        await ShowImportWarningAsync();
    }

    /// <summary>
    /// Runs on the primary button. Setting args.Cancel keeps the dialog open, which happens with no
    /// file, a failed import or an exception. The deferral makes the dialog wait for the
    /// asynchronous import before it acts on Cancel.
    /// </summary>
    private async void ImportCostsDialog_PrimaryButtonClick(ContentDialog sender,
        ContentDialogButtonClickEventArgs args)
    {
        if (_importFile is null)
        {
            args.Cancel = true;
            return;
        }

        var deferral = args.GetDeferral();
        try
        {
            var viewModel = RequireViewModel();
            bool imported;
            await using (var stream = await _importFile.OpenStreamForReadAsync())
                imported = await viewModel.ImportFromWorkbookAsync(stream);
            // The dialog closes only on success; on failure the view model's Status text is shown
            // in red inside the still-open dialog.
            args.Cancel = !imported;
            if (!imported)
                ShowImportStatus(viewModel.Status, true);
        }
        catch (Exception ex)
        {
            args.Cancel = true;
            ShowImportStatus(ex.Message, true);
        }
        finally
        {
            deferral.Complete();
        }
    }

    private void DownloadCostsTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        _saveTemplate = true;
        // Closing the dialog resumes ImportFromExcelButton_Click, which then sees _saveTemplate
        // set.
        ImportCostsDialog.Hide();
    }

    private async Task SaveTemplateAsync()
    {
        var viewModel = RequireViewModel();
        var file = await PickTemplateFileAsync(viewModel.TemplateFileName);
        if (file is null)
            return;

        await using (var stream = await file.OpenStreamForWriteAsync())
        {
            // Truncating first means that overwriting a longer existing workbook leaves no
            // trailing bytes after the new content.
            stream.SetLength(0);
            await viewModel.ExportTemplateAsync(stream, file.Name);
        }
        ShowSaveToast("Шаблон сохранён");
    }

    private async Task<StorageFile> PickTemplateFileAsync(string fileName)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = fileName,
            DefaultFileExtension = ".xlsx"
        };
        picker.FileTypeChoices.Add("Excel", new[] { ".xlsx" });
        // Desktop WinUI pickers need an owner window handle before they can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        return await picker.PickSaveFileAsync();
    }

    private async void ImportDropZone_Tapped(object sender, TappedRoutedEventArgs e)
    {
        await PickImportFileAsync();
    }

    private async void ImportPickFileButton_Click(object sender, RoutedEventArgs e)
    {
        await PickImportFileAsync();
    }

    private void ImportPickFileButton_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // The button already owns the upload action.
        e.Handled = true;
    }

    private async Task PickImportFileAsync()
    {
        if (_isPickingImportFile)
            return;

        try
        {
            _isPickingImportFile = true;
            // The picker's result replaces the chosen file; a null result clears it.
            SetImportFile(await PickWorkbookAsync());
        }
        finally
        {
            // Resetting in finally keeps a failed pick from locking out later picks.
            _isPickingImportFile = false;
        }
    }

    private void ImportDropZone_DragOver(object sender, DragEventArgs e)
    {
        // Any drag is accepted here; the .xlsx filtering happens only at drop.
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Загрузить книгу затрат";
        e.DragUIOverride.IsGlyphVisible = true;
    }

    private async void ImportDropZone_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;

        var items = await e.DataView.GetStorageItemsAsync();
        // Takes the first dropped file ending in .xlsx, compared case-insensitively; if none
        // matches, the result is null and any earlier choice is cleared.
        SetImportFile(items.OfType<StorageFile>().FirstOrDefault(file =>
            string.Equals(file.FileType, ".xlsx", StringComparison.OrdinalIgnoreCase)));
    }

    private void SetImportFile(StorageFile file)
    {
        // With nothing chosen before or now, only the button is disabled and the prompt text is
        // left as it is.
        if (file is null && _importFile is null)
        {
            ImportCostsDialog.IsPrimaryButtonEnabled = false;
            return;
        }

        _importFile = file;
        ImportFileNameText.Text = file?.Name ?? "или перетащите XLSX сюда";
        ImportCostsDialog.IsPrimaryButtonEnabled = file is not null;
    }

    private void ShowImportStatus(string text, bool isError = false)
    {
        ImportDialogStatusText.Text = text;
        // Empty text collapses the status line so it takes no room in the dialog.
        ImportDialogStatusText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ThemeBrush.SetForegroundKey(ImportDialogStatusText,
            isError ? "CriticalTextBrush" : "SecondaryTextBrush");
    }

    private async void OpenSupplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Buttons inside table cells inherit the cell as DataContext; clicks from cells without a
        // supply row do nothing.
        if (sender is FrameworkElement { DataContext: CostsTableCell { SupplyRow: { } row } })
            await RequireViewModel().OpenSupplyAsync(row);
    }

    private void ProductSizesButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: CostsTableCell { Product: { } product } })
            RequireViewModel().ProductTable.ToggleChildren(product);
    }

    private void ProductTitleCell_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps that start inside a button, such as the sizes button, are left to that button so
        // the product does not toggle twice.
        if (e.OriginalSource is DependencyObject source && IsInsideButton(source))
            return;

        if (sender is FrameworkElement { DataContext: CostsTableCell { Product: { } product } } &&
            product.HasSizes)
        {
            RequireViewModel().ProductTable.ToggleChildren(product);
            e.Handled = true;
        }
    }

    private static bool IsInsideButton(DependencyObject source)
    {
        // Walks up the visual tree from the tapped element to the root, stopping at the first
        // ButtonBase.
        for (var item = source; item is not null; item = VisualTreeHelper.GetParent(item))
            if (item is ButtonBase)
                return true;
        return false;
    }

    private void BackToSupplyListButton_Click(object sender, RoutedEventArgs e)
        => RequireViewModel().CloseSupply();

    private async void RefreshSuppliesButton_Click(object sender, RoutedEventArgs e)
        => await RequireViewModel().RefreshSuppliesAsync();

    private void AddExternalExpenseButton_Click(object sender, RoutedEventArgs e)
        => RequireViewModel().AddExternalExpense();

    /// <summary>
    /// The table's empty-state action adds an expense just as the add button does.
    /// </summary>
    private void CostsTable_EmptyStateActionInvoked(object sender, EventArgs e)
        => RequireViewModel().AddExternalExpense();

    private async void RemoveExternalExpenseButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: CostsTableCell { Expense: { } row } })
            return;

        var viewModel = RequireViewModel();
        // The summary is set before ShowAsync so the confirmation names the row being removed;
        // removal runs only on the primary result.
        RemoveExpenseText.Text = ExpenseSummary(row);
        var result = await RemoveExpenseDialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
            await viewModel.RemoveExternalExpenseAsync(row);
    }

    private static string ExpenseSummary(ExternalExpenseEditorRow row)
    {
        var segments = new List<string>
        {
            row.Category.Trim().Length == 0 ? "Без статьи" : row.Category.Trim()
        };
        // MonthNames has thirteen entries with an empty last one, so only indices 0 to 11 add a
        // month; other values drop the month and year segment.
        if (row.MonthIndex is >= 0 and <= 11)
            segments.Add($"{CultureInfo.CurrentCulture.DateTimeFormat.MonthNames[row.MonthIndex]} {row.Year:0}");
        // N0 rounds to whole units with the current culture's group separator, e.g. 1500.4 becomes
        // "1 500" under a space-grouping culture.
        segments.Add($"{row.Amount:N0} ₽");
        return string.Join(" · ", segments) + ". Удалим сразу и безвозвратно.";
    }

    private async void ExpenseArticlesButton_Click(object sender, RoutedEventArgs e)
    {
        // Article options come from the catalogs ReloadAsync loaded; BeginArticleSelection builds them.
        ExpenseArticlesSearchBox.Text = ViewModel.ExpenseArticleSearch;
        // When a selection exists, the apply button also shows its summary.
        ExpenseArticlesDialog.PrimaryButtonText = ViewModel.HasArticleSelection
            ? $"Применить · {ViewModel.ExpenseArticleSummary}"
            : "Применить";
        await ExpenseArticlesDialog.ShowAsync();
    }

    private async void ExpenseStoresButton_Click(object sender, RoutedEventArgs e)
    {
        ExpenseStoresDialog.PrimaryButtonText = ViewModel.HasStoreSelection
            ? $"Применить · {ViewModel.ExpenseStoreSummary}"
            : "Применить";
        await ExpenseStoresDialog.ShowAsync();
    }

    private void ExpenseStoresDialog_AllStoresClick(ContentDialog sender,
        ContentDialogButtonClickEventArgs args)
    {
        // Cancelling keeps the dialog open after the selection is cleared, so the reset list stays
        // on screen.
        args.Cancel = true;
        RequireViewModel().ClearStoreSelection();
    }

    private void ExpenseArticlesDialog_AllProductsClick(ContentDialog sender,
        ContentDialogButtonClickEventArgs args)
    {
        args.Cancel = true;
        RequireViewModel().ClearArticleSelection();
    }

    /// <summary>
    /// Most handlers go through this, so using the view before Configure fails with a clear
    /// exception instead of a null dereference.
    /// </summary>
    private CostsViewModel RequireViewModel()
        => ViewModel ??
           throw new InvalidOperationException(
               "Редактор расходов не настроен на границе композиции приложения.");
}
