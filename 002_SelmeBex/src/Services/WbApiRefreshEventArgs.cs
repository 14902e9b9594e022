/*
 * Event data for a completed refresh of one API data source, carrying the snapshot that resulted.
 */
using System;
using SelmeBex.Domain.Integrations;

namespace SelmeBex.Services;

public sealed class WbApiRefreshEventArgs : EventArgs
{
    public required WbApiDataSource DataSource { get; init; }

    public required WbApiRefreshSnapshot Snapshot { get; init; }
}
