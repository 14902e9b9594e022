/*
 * View model for a feedback form that collects a message, an optional email and up to five
 * screenshots. A diagnostics report is built once at construction and is sent along with the
 * message. Each screenshot is encoded by ScreenshotEncoder, and its bytes are kept both for upload
 * and for a BitmapImage preview. SubmitAsync sends all of this through FeedbackApiClient;
 * IsSending blocks editing, attaching and resubmitting until the call ends. Failures are logged to
 * the diagnostics journal and shown through Status, and every Status change also raises HasStatus.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelmeBex.Services.Support;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace SelmeBex.ViewModels;

public sealed class FeedbackAttachmentRow
{
    public required string FileName { get; init; }
    public required byte[] Content { get; init; }
    public required BitmapImage Preview { get; init; }

    /// <summary>
    /// At 1 MiB or more the size is shown in megabytes with one decimal, so 3,145,728 bytes shows
    /// 3.0. Smaller sizes use whole kilobytes rounded down with a minimum of 1, so both 500 and
    /// 1,536 bytes show 1.
    /// </summary>
    public string SizeText => Content.Length >= 1024 * 1024
        ? $"{Content.Length / 1024.0 / 1024.0:0.0} МБ"
        : $"{Math.Max(1, Content.Length / 1024)} КБ";
}

public sealed class FeedbackViewModel : INotifyPropertyChanged
{
    public const int MaxScreenshots = 5;
    public const int MaxMessageLength = 5000;

    private readonly FeedbackApiClient _feedbackApi;
    private readonly AppDiagnosticsJournal _diagnostics;
    private bool _isSending;
    private string _message = "";
    private string _email = "";
    private string _status = "";

    public ObservableCollection<FeedbackAttachmentRow> Attachments { get; } = [];

    public FeedbackViewModel(FeedbackApiClient feedbackApi, AppDiagnosticsJournal diagnostics)
    {
        _feedbackApi = feedbackApi;
        _diagnostics = diagnostics;
        // The report is a snapshot taken here, so events journaled later are not included in the
        // submission.
        Diagnostics = diagnostics.BuildReport();
    }

    public string Diagnostics { get; }

    public string Message
    {
        get => _message;
        set { if (SetField(ref _message, value ?? "")) OnPropertyChanged(nameof(CanSubmit)); }
    }

    public string Email { get => _email; set => SetField(ref _email, value ?? ""); }
    public string Status { get => _status; private set => SetField(ref _status, value); }
    public bool HasStatus => Status.Length > 0;

    public bool IsSending
    {
        get => _isSending;
        private set
        {
            if (!SetField(ref _isSending, value)) return;
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(CanAttachMore));
            OnPropertyChanged(nameof(IsEditable));
        }
    }

    public bool CanSubmit => !IsSending && !string.IsNullOrWhiteSpace(Message);
    public bool IsEditable => !IsSending;
    public bool HasAttachments => Attachments.Count > 0;
    public bool CanAttachMore => !IsSending && Attachments.Count < MaxScreenshots;

    public string AttachmentsHint => Attachments.Count is 0
        ? $"Вставьте снимок сочетанием Ctrl+V или выберите файл. До {MaxScreenshots} штук."
        : $"Снимков: {Attachments.Count} из {MaxScreenshots}.";

    public async Task<bool> TryAddScreenshotAsync(IRandomAccessStream? stream)
    {
        // A null stream is rejected without setting a status message.
        if (stream is null) return false;
        if (Attachments.Count >= MaxScreenshots)
        {
            Status = $"Можно приложить не больше {MaxScreenshots} снимков.";
            return false;
        }

        try
        {
            var content = await ScreenshotEncoder.EncodeAsync(stream);
            var preview = new BitmapImage();
            using (var imageStream = new InMemoryRandomAccessStream())
            {
                // DetachStream keeps the writer from owning the in-memory stream, and Seek(0)
                // rewinds that stream so the preview decodes from the first byte.
                var writer = new DataWriter(imageStream);
                writer.WriteBytes(content);
                await writer.StoreAsync();
                writer.DetachStream();
                imageStream.Seek(0);
                await preview.SetSourceAsync(imageStream);
            }
            // The name is based on the count before the add, so the first screenshot is named
            // screenshot-1.png.
            Attachments.Add(new FeedbackAttachmentRow
            {
                FileName = $"screenshot-{Attachments.Count + 1}.png",
                Content = content,
                Preview = preview,
            });
            NotifyAttachmentsChanged();
            Status = "";
            return true;
        }
        catch (Exception exception)
        {
            _diagnostics.RecordException("Обращение об ошибке", exception);
            Status = "Не удалось прочитать изображение.";
            return false;
        }
    }

    public void ShowError(string message) => Status = message ?? "";

    public void RemoveScreenshot(FeedbackAttachmentRow? attachment)
    {
        // A null row, or one not in the list, is ignored and leaves Status as it is.
        if (attachment is null || !Attachments.Remove(attachment)) return;
        NotifyAttachmentsChanged();
        Status = "";
    }

    public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default)
    {
        // CanSubmit is false both while a send is in progress and when the message is blank;
        // either way, this shows the prompt to describe the problem.
        if (!CanSubmit)
        {
            Status = "Опишите, что пошло не так.";
            return false;
        }

        // The limit applies to the trimmed length, but the untrimmed Message is what gets sent, so
        // 5000 characters plus surrounding spaces pass.
        if (Message.Trim().Length > MaxMessageLength)
        {
            Status = "Сообщение слишком длинное — сократите его.";
            return false;
        }

        // IsSending is set before the await and reset in finally, so the form is unlocked again
        // even after a failure or a cancellation.
        IsSending = true;
        Status = "";
        try
        {
            // Every screenshot is sent with the fixed type image/png, matching the names assigned
            // when it was added.
            var result = await _feedbackApi.SubmitAsync(new FeedbackSubmission
            {
                Message = Message,
                Email = Email,
                Diagnostics = Diagnostics,
                Screenshots = Attachments.Select(attachment => new FeedbackScreenshot
                {
                    FileName = attachment.FileName,
                    Content = attachment.Content,
                    ContentType = "image/png",
                }).ToArray(),
            }, cancellationToken);
            if (result.Success) return true;
            Status = result.ErrorMessage;
            return false;
        }
        catch (Exception exception)
        {
            _diagnostics.RecordException("Обращение об ошибке", exception);
            Status = "Не удалось отправить обращение. Попробуйте ещё раз.";
            return false;
        }
        finally
        {
            IsSending = false;
        }
    }

    private void NotifyAttachmentsChanged()
    {
        OnPropertyChanged(nameof(CanAttachMore));
        OnPropertyChanged(nameof(HasAttachments));
        OnPropertyChanged(nameof(AttachmentsHint));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Status is assigned through SetField, which calls this method, so HasStatus is refreshed
    /// whenever Status changes.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (propertyName == nameof(Status))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasStatus)));
    }
}
