/*
 * Keeps per-profile navigation menu hidden tags and tag order as one JSON state under a single
 * settings key. Every public call loads the whole state again and picks a profile id, then hands
 * reading or updating to NavigationMenuVisibilityEvaluator. Save serializes the updated state back
 * through the durable store and then raises Changed. A value from the app's local settings is
 * passed to the store as the default, and empty or unreadable data yields an empty state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SelmeBex.Domain.Security;
using SelmeBex.Services.Persistence;
using Windows.Storage;

namespace SelmeBex.Services;

public sealed class NavigationMenuVisibilityService
{
    private const string StateKey = "SytaBex.NavigationMenu.Visibility";
    private static readonly JsonSerializerOptions JsonOptions = new();
    private readonly DurableAppDataStore _store;

    public event EventHandler? Changed;

    public NavigationMenuVisibilityService(DurableAppDataStore? store = null)
    {
        // When no store is supplied, the default durable store is created.
        _store = store ?? DurableAppDataStore.CreateDefault();
    }

    public IReadOnlySet<string> GetHiddenTags()
    {
        var state = Load();
        return NavigationMenuVisibilityEvaluator.GetHiddenTags(state, ResolveProfileId(state));
    }

    public IReadOnlyList<string> GetOrderedTags(IEnumerable<string> availableTags)
    {
        var state = Load();
        return NavigationMenuVisibilityEvaluator.GetOrderedTags(state, ResolveProfileId(state), availableTags);
    }

    public void Save(IEnumerable<string> hiddenTags, IEnumerable<string> orderedTags)
    {
        // Save starts from the loaded state rather than an empty one, so the rest of the state is
        // serialized back along with the updated profile.
        var state = Load();
        var profileId = ResolveProfileId(state);
        state = NavigationMenuVisibilityEvaluator.SetHiddenTags(state, profileId, hiddenTags);
        state = NavigationMenuVisibilityEvaluator.SetOrderedTags(state, profileId, orderedTags);
        _store.SetSetting(StateKey, JsonSerializer.Serialize(state, JsonOptions));
        // Changed fires only after the write, so handlers that call GetHiddenTags or
        // GetOrderedTags see the saved values.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string ResolveProfileId(NavigationMenuVisibilityState state)
    {
        // "owner" wins if either map has it. Otherwise the first non-blank key is used, with
        // ordered keys checked before hidden ones: ordered {"u1"} and hidden {"u2"} give "u1", and
        // two empty maps give "owner".
        if (state.HiddenTagsByUser.ContainsKey("owner")
            || state.OrderedTagsByUser.ContainsKey("owner"))
        {
            return "owner";
        }

        return state.OrderedTagsByUser.Keys
            .Concat(state.HiddenTagsByUser.Keys)
            .FirstOrDefault(key => !string.IsNullOrWhiteSpace(key))
            ?? "owner";
    }

    private NavigationMenuVisibilityState Load()
    {
        // Any exception, including malformed JSON, returns an empty state instead of throwing, and
        // a null deserialization result does too.
        try
        {
            var raw = _store.GetSetting(StateKey, LegacyValue());
            return string.IsNullOrWhiteSpace(raw)
                ? new NavigationMenuVisibilityState()
                : JsonSerializer.Deserialize<NavigationMenuVisibilityState>(raw, JsonOptions)
                    ?? new NavigationMenuVisibilityState();
        }
        catch
        {
            return new NavigationMenuVisibilityState();
        }
    }

    private static string? LegacyValue()
    {
        try
        {
            // Any exception while reading local settings yields null.
            return ApplicationData.Current.LocalSettings.Values[StateKey]?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
