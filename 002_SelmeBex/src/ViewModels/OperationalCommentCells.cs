using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Operational;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

/// <summary>
/// Создаёт ячейки операционной таблицы, в том числе редактируемые ячейки комментария.
/// </summary>
internal static class OperationalCommentCells
{
    /// <summary>
    /// Все ячейки комментария создаются одним методом.
    /// </summary>
    public static OperationalTableCell Create(
        string text,
        string toolTip,
        decimal? numericValue,
        Microsoft.UI.Xaml.Media.Brush? background,
        bool isTotal,
        double width,
        string metricKey,
        OperationalProductRow? product,
        OperationalPeriodBucket? bucket,
        IReadOnlyCollection<ProductEvent> events) => new()
    {
        Text = text,
        ToolTip = toolTip,
        NumericValue = numericValue,
        Background = background,
        IsTotal = isTotal,
        Width = width,
        TemplateKey = metricKey == "comment" && product is not null && bucket is not null && !bucket.IsSummary
            ? "operational_comment" : "",
        CanEditComment = metricKey == "comment" && product is not null && bucket is not null && !bucket.IsSummary,
        CommentProductKey = metricKey == "comment" && product is not null && bucket is not null && !bucket.IsSummary ? product.NmIdText : "",
        CommentProductName = metricKey == "comment" && product is not null && bucket is not null && !bucket.IsSummary ? product.DisplayName : "",
        CommentPeriodFrom = metricKey == "comment" && product is not null && bucket is not null && !bucket.IsSummary ? bucket.From : null,
        CommentEditorText = metricKey == "comment" && product is not null && bucket is not null && !bucket.IsSummary
            ? OperationalCommentPolicy.EditorText(events, product.NmIdText, bucket.From)
            : ""
    };
}
