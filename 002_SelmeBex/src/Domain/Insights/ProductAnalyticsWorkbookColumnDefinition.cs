using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.Insights;

/// <summary>
/// Описание колонки Excel из расширенной страницы «Аналитика товаров».
/// Нейтральная запись без UI-зависимостей.
/// </summary>
public sealed record ProductAnalyticsWorkbookColumnDefinition(
    string Key,
    string WorkbookName,
    string DisplayName,
    string Description,
    TableValueKind ValueKind,
    double DefaultWidth = 120,
    bool IsVisibleByDefault = false);
