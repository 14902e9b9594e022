/*
 * Lists a store's Ozon analytics periods whose stored raw snapshot has no Ozon finance payloads,
 * and reads one period's bookkeeping row. The public query takes the shared `_gate`, makes sure
 * the store is initialized, and only then opens a connection. The private lookup runs on a
 * connection the caller supplies and does not take the gate itself. When that lookup finds no row,
 * it reports the period as `Missing` instead of failing.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Persistence;
using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.Analytics;

public sealed partial class MarketplaceAnalyticsStore
{
	public async Task<IReadOnlyList<MarketplaceAnalyticsPeriod>> OzonPeriodsMissingFinanceAsync(
		string storeId,
		CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
		// Holding the gate across initialization and the query keeps these steps serialized with
		// other gated calls; the finally block releases it even on cancellation or a query error.
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);

			await using var connection = await OpenConnectionAsync(cancellationToken)
				.ConfigureAwait(false);
			await using var command = connection.CreateCommand();
			// The inner join drops periods that have no raw snapshot row. `json_array_length`
			// gives NULL when `$.OzonFinancePayloads` is absent, and COALESCE turns that into 0,
			// so snapshots with the key missing match as well as those with an empty array.
			// Results come newest first by end date, then start date.
			command.CommandText = """
				SELECT periods.store_name, periods.marketplace,
				       periods.date_from, periods.date_to, periods.state,
				       periods.requested_at, periods.started_at,
				       periods.completed_at, periods.error
				FROM analytics_periods periods
				INNER JOIN marketplace_raw_snapshots raw
				    ON raw.store_id = periods.store_id
				   AND raw.date_from = periods.date_from
				   AND raw.date_to = periods.date_to
				WHERE periods.store_id = $store_id
				  AND periods.marketplace = $ozon
				  AND COALESCE(json_array_length(
				          raw.payload_json,
				          '$.OzonFinancePayloads'), 0) = 0
				ORDER BY periods.date_to DESC, periods.date_from DESC;
				""";
			command.Parameters.AddWithValue("$store_id", storeId);
			// The marketplace column holds the enum's integer value, so the filter compares
			// against the cast number.
			command.Parameters.AddWithValue(
				"$ozon",
				(int)MarketplaceKind.Ozon);

			var result = new List<MarketplaceAnalyticsPeriod>();
			await using var reader = await command.ExecuteReaderAsync(cancellationToken)
				.ConfigureAwait(false);
			while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				// Null timestamp columns stay null and a null error becomes an empty string.
				result.Add(new MarketplaceAnalyticsPeriod
				{
					StoreId = storeId,
					StoreName = reader.GetString(0),
					Marketplace = (MarketplaceKind)reader.GetInt32(1),
					From = ParseDate(reader.GetString(2)),
					To = ParseDate(reader.GetString(3)),
					State = (MarketplaceAnalyticsSyncState)reader.GetInt32(4),
					RequestedAt = reader.IsDBNull(5)
						? null
						: ParseTimestamp(reader.GetString(5)),
					StartedAt = reader.IsDBNull(6)
						? null
						: ParseTimestamp(reader.GetString(6)),
					CompletedAt = reader.IsDBNull(7)
						? null
						: ParseTimestamp(reader.GetString(7)),
					Error = reader.IsDBNull(8) ? "" : reader.GetString(8),
				});
			}

			return result;
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>A single period's bookkeeping row; a period without a row
	/// is reported as missing.</summary>
	private static async Task<MarketplaceAnalyticsPeriod> TryGetBookkeepingAsync(
		SqliteConnection connection,
		string storeId,
		DateOnly from,
		DateOnly to,
		CancellationToken cancellationToken)
	{
		await using var command = connection.CreateCommand();
		command.CommandText = """
			SELECT store_name, marketplace, state, requested_at, started_at,
			       completed_at, error
			FROM analytics_periods
			WHERE store_id = $store_id AND date_from = $date_from
			      AND date_to = $date_to;
			""";
		AddPeriodParameters(command, storeId, from, to);
		await using var reader = await command.ExecuteReaderAsync(cancellationToken)
			.ConfigureAwait(false);
		// With no matching row, a placeholder period comes back with the requested dates, an empty
		// store name and `Missing` state.
		if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
		{
			return new MarketplaceAnalyticsPeriod
			{
				StoreId = storeId,
				StoreName = "",
				Marketplace = MarketplaceKind.Wildberries,
				From = from,
				To = to,
				State = MarketplaceAnalyticsSyncState.Missing,
			};
		}

		return new MarketplaceAnalyticsPeriod
		{
			StoreId = storeId,
			StoreName = reader.GetString(0),
			Marketplace = (MarketplaceKind)reader.GetInt32(1),
			From = from,
			To = to,
			State = (MarketplaceAnalyticsSyncState)reader.GetInt32(2),
			RequestedAt = reader.IsDBNull(3)
				? null
				: ParseTimestamp(reader.GetString(3)),
			StartedAt = reader.IsDBNull(4)
				? null
				: ParseTimestamp(reader.GetString(4)),
			CompletedAt = reader.IsDBNull(5)
				? null
				: ParseTimestamp(reader.GetString(5)),
			Error = reader.IsDBNull(6) ? "" : reader.GetString(6),
		};
	}
}
