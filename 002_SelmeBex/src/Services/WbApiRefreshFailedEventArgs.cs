/*
 * Event data for a refresh of one data source that failed for the store named by StoreId, with a
 * message describing the failure.
 */
using System;
using SelmeBex.Domain.Integrations;

namespace SelmeBex.Services;

public sealed class WbApiRefreshFailedEventArgs : EventArgs
{
    public required string StoreId { get; init; }

    public required WbApiDataSource DataSource { get; init; }

    public required string Message { get; init; }
}
