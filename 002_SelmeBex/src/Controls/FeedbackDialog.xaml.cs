/*
 * Collects a feedback message with screenshot attachments in a content dialog and passes each
 * image to FeedbackViewModel as a stream, taken from a clipboard bitmap, a copied png/jpg/jpeg
 * file, or a file picker. Pasting works while the dialog is open, but the picker runs only after
 * the dialog hides itself. ShowFeedbackAsync then shows the dialog again in a loop, with
 * _pickScreenshotFile carrying the request across the hide. Failures while reading or adding an
 * image are caught and reported through ViewModel.ShowError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using SelmeBex.ViewModels;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace SelmeBex.Controls;

public sealed partial class FeedbackDialog : ContentDialog
{
    /// <summary>
    /// Set by the pick button just before Hide and read once ShowAsync returns, to tell a pick
    /// request apart from a real close.
    /// </summary>
    private bool _pickScreenshotFile;

    public FeedbackDialog(FeedbackViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        // Sets this dialog's own width range to 600 to 820, overriding the default resource
        // values.
        Resources["ContentDialogMinWidth"] = 600d;
        Resources["ContentDialogMaxWidth"] = 820d;
        Opened += FeedbackDialog_Opened;
    }

    public FeedbackViewModel ViewModel { get; }

    public async Task ShowFeedbackAsync()
    {
        // Each pass shows the dialog once. A pick-request close runs the picker and loops, showing
        // the same dialog and ViewModel again.
        while (true)
        {
            // Reset before every show, so a close by any other button ends the loop.
            _pickScreenshotFile = false;
            await ShowAsync();

            if (!_pickScreenshotFile)
            {
                return;
            }

            _pickScreenshotFile = false;
            await AddScreenshotFromFileAsync();
        }
    }

    private void FeedbackDialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        MessageBox.Focus(FocusState.Programmatic);
    }

    private async void FeedbackDialog_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Ctrl+V is handled, and only while the ViewModel allows more attachments. Other keys
        // pass through untouched.
        if (e.Key != VirtualKey.V || !IsControlPressed() || !ViewModel.CanAttachMore)
        {
            return;
        }

        DataPackageView content;
        try
        {
            // If reading the clipboard throws, Handled stays false and the keystroke goes on to
            // the focused control.
            content = Clipboard.GetContent();
        }
        catch (Exception)
        {
            return;
        }

        // A bitmap wins over copied files. Handled is set before the await so the message box does
        // not also receive the paste.
        if (content.Contains(StandardDataFormats.Bitmap))
        {
            e.Handled = true;
            await AddScreenshotFromClipboardAsync(content);
            return;
        }

        if (content.Contains(StandardDataFormats.StorageItems))
        {
            e.Handled = true;
            await AddScreenshotFromClipboardFileAsync(content);
        }
    }

    private async Task AddScreenshotFromClipboardAsync(DataPackageView content)
    {
        try
        {
            RandomAccessStreamReference bitmap = await content.GetBitmapAsync();
            using IRandomAccessStreamWithContentType stream = await bitmap.OpenReadAsync();
            await ViewModel.TryAddScreenshotAsync(stream);
        }
        catch (Exception)
        {
            ViewModel.ShowError("Не удалось взять изображение из буфера обмена.");
        }
    }

    private async Task AddScreenshotFromClipboardFileAsync(DataPackageView content)
    {
        try
        {
            IReadOnlyList<IStorageItem> items = await content.GetStorageItemsAsync();
            // Only the first StorageFile with a supported extension is used. If none match,
            // nothing is attached and no error is shown.
            if (items.OfType<StorageFile>().FirstOrDefault(IsSupportedImage) is not { } file)
            {
                return;
            }

            using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
            await ViewModel.TryAddScreenshotAsync(stream);
        }
        catch (Exception)
        {
            ViewModel.ShowError("Не удалось прочитать скопированный файл.");
        }
    }

    private void PickScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        _pickScreenshotFile = true;
        Hide();
    }

    private async Task AddScreenshotFromFileAsync()
    {
        // The picker needs an owner window, so without a main window the request is dropped
        // silently.
        if (App.MainWindow is not { } window)
        {
            return;
        }

        try
        {
            FileOpenPicker picker = new()
            {
                SuggestedStartLocation = PickerLocationId.PicturesLibrary,
                FileTypeFilter =
                {
                    ".png",
                    ".jpg",
                    ".jpeg"
                }
            };
            // A desktop WinUI picker must be tied to its owner window's handle before it is shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));

            StorageFile? file = await picker.PickSingleFileAsync();
            // Null means the user cancelled the picker.
            if (file is null)
            {
                return;
            }

            using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
            await ViewModel.TryAddScreenshotAsync(stream);
        }
        catch (Exception)
        {
            ViewModel.ShowError("Не удалось открыть выбранное изображение.");
        }
    }

    private void RemoveScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        // Each remove button's Tag holds its attachment row. Other senders are ignored.
        if (sender is FrameworkElement { Tag: FeedbackAttachmentRow screenshot })
        {
            ViewModel.RemoveScreenshot(screenshot);
        }
    }

    private async void FeedbackDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The deferral keeps the dialog waiting while SubmitAsync runs. A false result cancels the
        // close so the user can retry, and the finally block completes the deferral even if
        // submission throws.
        ContentDialogButtonClickDeferral deferral = args.GetDeferral();
        try
        {
            args.Cancel = !await ViewModel.SubmitAsync();
        }
        finally
        {
            deferral.Complete();
        }
    }

    private static bool IsSupportedImage(StorageFile file)
    {
        // The comparison ignores case, so ".PNG" matches. These are the same extensions the picker
        // filters on.
        return file.FileType.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || file.FileType.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || file.FileType.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsControlPressed()
    {
        return InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
    }
}
