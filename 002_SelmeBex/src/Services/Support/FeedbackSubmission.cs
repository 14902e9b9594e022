/*
 * Input and result records for FeedbackApiClient.SubmitAsync: a submission with a required
 * message, optional texts and screenshots, and the outcome of sending it.
 */
namespace SelmeBex.Services.Support;

public sealed record FeedbackSubmission
{
    public required string Message { get; init; }
    public string Email { get; init; } = "";
    public string Diagnostics { get; init; } = "";
    public IReadOnlyList<FeedbackScreenshot> Screenshots { get; init; } = [];
}

public sealed record FeedbackScreenshot
{
    public required string FileName { get; init; }
    public required byte[] Content { get; init; }
    /// <summary>
    /// Defaults to PNG, and the value becomes the Content-Type header of the screenshot's part.
    /// </summary>
    public string ContentType { get; init; } = "image/png";
}

/// <summary>
/// ErrorMessage is the text to show when Success is false.
/// </summary>
public sealed record FeedbackSubmissionResult(bool Success, string ErrorMessage = "");
