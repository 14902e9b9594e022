/*
 * Part of a page that shows supplies in a spreadsheet-style grid, backed by a SupplyGridViewModel
 * created in the constructor. On navigation the grid loads first, then keyboard tab stops and
 * initial focus are set up, and only then is the page marked initialized. Loading hooks the body
 * scrollers and the app window, and leaving the page tears down the editor, window hooks and
 * pointer capture. Body scrolling is mirrored to the header scrollers, with a flag keeping that
 * sync from re-entering itself.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;
using SelmeBex.Services;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.Pages;

public sealed partial class SupplyExcelPage : Page, IDisposable
{
    private readonly SupplyGridViewModel _grid;

    /// <summary>
    /// Fixed to eight slots; the scroll sync loop walks all eight indexes and skips slots that are
    /// still null.
    /// </summary>
    private readonly ScrollViewer[] _headerScrollers = new ScrollViewer[8];
    private readonly List<Border> _colResizeHandles = [];
    private readonly List<Border> _groupResizeHandles = [];
    /// <summary>
    /// Set while header offsets are being pushed, so a ViewChanged raised during that push returns
    /// at once instead of starting another sync.
    /// </summary>
    private bool _isSyncingHScroll;
    private bool _isDisposed;
    /// <summary>
    /// Becomes true only after grid initialization and focus setup in OnNavigatedTo succeed; it
    /// stays false if they throw.
    /// </summary>
    private bool _isInitialized;
    private bool _isEditingProperties;
    private ScrollViewer? _bodyVScroll;
    private ScrollViewer? _bodyHScroll;
    private AppWindow? _appWindow;
    private string? _pendingFocusSupplyProductId;

    // Resize state
    private bool _isResizingCol;
    private bool _isResizingGroup;
    private double _resizeStartX;
    private double _resizeStartWidth;
    /// <summary>
    /// -1 means no column or group resize is in progress.
    /// </summary>
    private int _resizeActiveIndex = -1;

    private static readonly JsonSerializerOptions _jsonWriteOptions = new()
    {
        WriteIndented = true
    };

    public SupplyExcelPage()
    {
        // The log writes are not awaited, so each one is started and the constructor carries on
        // without waiting for it.
        _ = NativeOperationLogger.WriteAsync("SupplyExcelPage.ctor.Enter");
        try
        {
            _ = NativeOperationLogger.WriteAsync("SupplyExcelPage.ctor.Before InitializeComponent");
            InitializeComponent();
            _ = NativeOperationLogger.WriteAsync("SupplyExcelPage.ctor.After InitializeComponent");

            _ = NativeOperationLogger.WriteAsync("SupplyExcelPage.ctor.Before create grid");
            _grid = new SupplyGridViewModel();
            _ = NativeOperationLogger.WriteAsync("SupplyExcelPage.ctor.After create grid");
        }
        catch (Exception ex)
        {
            _ = NativeOperationLogger.WriteAsync(
                "SupplyExcelPage.ctor.CatchException",
                new { ExceptionType = ex.GetType().FullName, ex.Message, Stack = ex.StackTrace });
            // Rethrows after logging, so a failed InitializeComponent or grid creation still fails
            // page construction.
            throw;
        }

        _ = NativeOperationLogger.WriteAsync("SupplyExcelPage.ctor.Exit");
    }

    // ---------- Navigation ----------

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Sounds are switched off before loading, so navigation and focus changes during setup
        // play no sound.
        Microsoft.UI.Xaml.ElementSoundPlayer.State = Microsoft.UI.Xaml.ElementSoundPlayerState.Off;
        var nav = DordeTraAppSettings.Instance.NavigationSound;
        try
        {
            await _grid.InitializeAsync();
            ApplyKeyboardNavigationSetting();
            SuppressNavigationFocus();

            _isInitialized = true;
            // Sounds come back only if the setting is On and initialization succeeded; on failure
            // they stay off.
            if (nav == NavigationSoundMode.On)
            {
                Microsoft.UI.Xaml.ElementSoundPlayer.State = Microsoft.UI.Xaml.ElementSoundPlayerState.On;
            }
        }
        catch (Exception ex)
        {
            // OnNavigatedTo is async void, so the exception is logged here rather than thrown to
            // the caller.
            AppDebugLog.Error("SupplyExcelPage.OnNavigatedTo", $"Initialize failed: {ex}");
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _titleBarIconSource?.Dispose();
        _titleBarIconSource = null;
        // The editor is closed before the app window is detached and pointer capture released.
        TerminateCellEditor();
        DetachAppWindow();
        ReleaseAllPointerCapture();
    }

    public async Task RefreshAsync()
    {
        try
        {
            await _grid.LoadFromCurrentAsync();
            FocusFirstRow();
        }
        catch (Exception ex)
        {
            AppDebugLog.Error("SupplyExcelPage.RefreshAsync", $"{ex}");
        }
    }

    public async Task ReselectSuppliesAsync()
    {
        try
        {
            // The result of reselection is discarded; only the first row gets focus afterwards.
            _ = await _grid.ReselectSuppliesAsync(CancellationToken.None);
            FocusFirstRow();
        }
        catch (Exception ex)
        {
            AppDebugLog.Error("SupplyExcelPage.ReselectSuppliesAsync", $"{ex}");
        }
    }

    public Task ReevaluateAsync() =>
        _grid.ReevaluateAsync(CancellationToken.None);

    // ---------- Grid hooks ----------

    private void PageRoot_Loaded(object sender, RoutedEventArgs e)
    {
        BodyScroller.ViewChanged += BodyScroller_ViewChanged;
        HookBodyScrollers();
        AttachAppWindow();
    }

    private void ApplyKeyboardNavigationSetting()
    {
        KeyboardNavigation.SetIsTabStop(
            Controls.ExcelGridResizeHandle.GetKeyboardFocusElement(EditorHost),
            true);
        ApplySupplyEditorNavigation();
        KeyboardNavigation.SetIsTabStop(
            Controls.ExcelGridResizeHandle.GetKeyboardFocusElement(SyncNewSuppliesBtn),
            DordeTraAppSettings.Instance.AllowUpKeyOnInputFormatFields);
        // Makes the page content itself a tab stop, which SuppressNavigationFocus relies on when
        // it focuses Content.
        KeyboardNavigation.SetIsTabStop(Content, true);
    }

    private void SuppressNavigationFocus()
    {
        TerminateCellEditor();
        _ = Content.Focus(FocusState.Programmatic);
        // Clearing the selection after moving focus leaves the grid with no row selected on
        // arrival.
        _grid.SelectedSupplyRow = null;
    }

    private void BodyScroller_ViewChanged(ScrollView sender, object args)
    {
        if (_isSyncingHScroll)
        {
            return;
        }

        _isSyncingHScroll = true;
        try
        {
            // Only the horizontal offset is mirrored; null vertical offset and zoom leave the
            // headers' own values unchanged.
            var h = (float)BodyScroller.ScrollPresenter.HorizontalOffset;
            for (var i = 0; i < 8; i++)
            {
                if (_headerScrollers[i] is not null)
                {
                    // The final true disables animation so the headers jump to the body offset
                    // instead of lagging behind it.
                    _headerScrollers[i].ChangeView(h, null, null, true);
                }
            }
        }
        finally
        {
            // Cleared in finally so a throwing ChangeView cannot leave the guard stuck and stop
            // all later syncing.
            _isSyncingHScroll = false;
        }
    }

    // ---------- Cell templates ----------

    private const string CellTemplateXmlns =
        "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"";

}
