/*
 * Reports the result of an Excel export in a WinUI content dialog. Given a file path, it shows the
 * file name and its folder, and its secondary button starts Explorer with that file selected.
 * Without a path, it falls back to a plain message dialog. Both dialogs use the caller's XamlRoot
 * and theme and share one title.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Controls;

/// <summary>
/// Диалог «Выгрузка в Excel»: показывает имя файла и папку результата, даёт кнопку
/// «Открыть папку», в которой лежит эксель.
/// </summary>
internal static class ExcelExportResultDialog
{
    private const string DialogTitle = "Выгрузка в Excel";

    public static async Task ShowAsync(XamlRoot xamlRoot, ElementTheme theme, string filePath, string fallbackMessage)
    {
        // An empty or whitespace path means there is no file to show, so the caller's fallback
        // message is shown instead.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            await ShowMessageAsync(xamlRoot, theme, fallbackMessage).ConfigureAwait(true);
            return;
        }

        var fileName = Path.GetFileName(filePath);
        var folder = Path.GetDirectoryName(filePath);

        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Эксель создан: «{fileName}»",
            TextWrapping = TextWrapping.Wrap
        });
        // GetDirectoryName gives null for a root path and an empty string for a bare file name, so
        // the folder line is left out in those cases.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            var pathRun = new TextBlock { TextWrapping = TextWrapping.Wrap };
            pathRun.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Папка: " });
            pathRun.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = folder });
            panel.Children.Add(pathRun);
        }

        // Secondary is the default button, so pressing Enter opens the folder rather than just
        // closing the dialog.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = theme,
            Title = DialogTitle,
            Content = panel,
            PrimaryButtonText = "Понятно",
            SecondaryButtonText = "Открыть папку",
            DefaultButton = ContentDialogButton.Secondary
        };

        var result = await dialog.ShowAsync().AsTask().ConfigureAwait(true);
        // Only the secondary choice starts Explorer; the primary button or any other dismissal
        // just closes the dialog.
        if (result == ContentDialogResult.Secondary)
            RevealInExplorer(filePath);
    }

    public static async Task ShowMessageAsync(XamlRoot xamlRoot, ElementTheme theme, string message)
    {
        // A blank message shows nothing, so when both path and message are blank the user sees no
        // dialog.
        if (string.IsNullOrWhiteSpace(message))
            return;

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = theme,
            Title = DialogTitle,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Понятно"
        };

        await dialog.ShowAsync().AsTask().ConfigureAwait(true);
    }

    private static void RevealInExplorer(string filePath)
    {
        // Quotes are removed from the path before it is wrapped in quotes, so a path with spaces
        // still reaches Explorer as one argument.
        try
        {
            // /select подсвечивает файл внутри его папки.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{filePath.Replace("\"", string.Empty)}\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // не удалось открыть проводник — ошибку игнорируем
        }
    }
}
