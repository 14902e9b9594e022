/*
 * Defines the source labels, states and executor contract used for API synchronisation jobs.
 */
namespace SelmeBex.Services.Synchronization;

public static class ApiSynchronizationSources
{
    /// <summary>
    /// These values are user-facing Russian labels rather than identifiers, so editing one changes
    /// the visible text and any code that matches on that string.
    /// </summary>
    public const string MarketplaceAnalytics = "Сводная аналитика";
    public const string MarketplaceAnalyticsHistory = "История аналитики";
    public const string BuyerCommunication = "Отзывы и вопросы";
    public const string OzonCatalog = "Каталог Ozon";
    public const string OzonPrices = "Цены Ozon";
    public const string OzonDeliveries = "Вручённые заказы Ozon";
    public const string OzonOperational = "Продажи и остатки Ozon";
    public const string OzonAdvertising = "Реклама Ozon";
}

/// <summary>
/// Running is the zero default, so an uninitialised state reads as Running.
/// </summary>
public enum ApiSynchronizationState
{
    Running,
    Succeeded,
    Failed,
    Queued,
    Cached,
    RetryScheduled,
    NotConfigured,
    AdvertisingDataUnavailable
}

/// <summary>
/// Runs a single sync job; cancellation comes through the token.
/// </summary>
public interface ISyncJobExecutor
{
    Task ExecuteAsync(SyncJob job, CancellationToken cancellationToken);
}
