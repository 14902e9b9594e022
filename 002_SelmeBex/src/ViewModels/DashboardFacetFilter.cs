using System.Collections.ObjectModel;
using System.ComponentModel;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.ViewModels;

/// <summary>
/// One value of a product facet as a product offers it. A blank value stands for "no brand",
/// "no category" and so on.
/// </summary>
public sealed record DashboardFacetSource(
    string Value,
    MarketplaceKind Marketplace,
    string PhotoUrl,
    string ProductName,
    string StoreLabel);

/// <summary>
/// A multi-select dashboard filter over one product facet (brand, category or article). With
/// nothing picked every value passes. Values compare trimmed and case-insensitively.
/// </summary>
public sealed class DashboardFacetFilter : INotifyPropertyChanged
{
    private readonly HashSet<string> _selected = new(StringComparer.CurrentCultureIgnoreCase);
    private IReadOnlyList<DashboardFacetOption> _all = [];
    private string _searchText = "";

    public DashboardFacetFilter(string title, string emptyLabel, string searchPlaceholder, bool canApplyToChart)
    {
        Title = title;
        EmptyLabel = emptyLabel;
        SearchPlaceholder = searchPlaceholder;
        CanApplyToChart = canApplyToChart;
    }

    public string Title { get; }
    public string EmptyLabel { get; }
    public string SearchPlaceholder { get; }
    public bool CanApplyToChart { get; }

    /// <summary>
    /// The available values that match the search text.
    /// </summary>
    public ObservableCollection<DashboardFacetOption> Options { get; } = [];

    public bool IsActive => _selected.Count > 0;
    public string SummaryText => IsActive ? $"{Title}: {_selected.Count:N0}" : Title;

    public string SearchText
    {
        get => _searchText;
        set
        {
            var text = value ?? "";
            if (text == _searchText) return;
            _searchText = text;
            OnPropertyChanged(nameof(SearchText));
            RefreshOptions();
        }
    }

    public bool Matches(string? value) => !IsActive || _selected.Contains(Normalize(value));

    /// <summary>
    /// Replaces the offered values. Picks are kept even when a value is no longer offered.
    /// </summary>
    public void SetAvailableValues(IEnumerable<DashboardFacetSource> sources)
    {
        _all = sources
            .GroupBy(source => Normalize(source.Value), StringComparer.CurrentCultureIgnoreCase)
            .Select(group =>
            {
                var first = group.First();
                return new DashboardFacetOption(this, group.Key, group.Key.Length == 0 ? EmptyLabel : group.Key)
                {
                    Marketplace = first.Marketplace,
                    PhotoUrl = group.Select(source => source.PhotoUrl).FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)) ?? "",
                    ProductName = first.ProductName,
                    StoreLabel = string.Join(", ", group.Select(source => source.StoreLabel)
                        .Where(label => !string.IsNullOrWhiteSpace(label))
                        .Distinct(StringComparer.CurrentCultureIgnoreCase)),
                };
            })
            // The blank value goes last; the rest sort by name.
            .OrderBy(option => option.Value.Length == 0)
            .ThenBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        RefreshOptions();
    }

    /// <summary>
    /// Returns true when something was picked.
    /// </summary>
    public bool Clear()
    {
        if (_selected.Count == 0) return false;
        _selected.Clear();
        foreach (var option in _all) option.NotifySelection();
        NotifySelectionChanged();
        return true;
    }

    internal bool IsSelected(string value) => _selected.Contains(value);

    internal void SetSelected(string value, bool selected)
    {
        if (selected ? !_selected.Add(value) : !_selected.Remove(value)) return;
        NotifySelectionChanged();
    }

    private void RefreshOptions()
    {
        var search = _searchText.Trim();
        Options.Clear();
        foreach (var option in _all.Where(option => search.Length == 0
            || option.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || option.ProductName.Contains(search, StringComparison.CurrentCultureIgnoreCase)))
        {
            Options.Add(option);
        }
    }

    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(SummaryText));
    }

    private static string Normalize(string? value) => value?.Trim() ?? "";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// A checkable value of a facet filter; checking it picks the value in its filter.
/// </summary>
public sealed class DashboardFacetOption : INotifyPropertyChanged
{
    private readonly DashboardFacetFilter _owner;

    internal DashboardFacetOption(DashboardFacetFilter owner, string value, string displayName)
    {
        _owner = owner;
        Value = value;
        DisplayName = displayName;
    }

    public string Value { get; }
    public string DisplayName { get; }
    public MarketplaceKind Marketplace { get; init; }
    public string PhotoUrl { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string StoreLabel { get; init; } = "";

    public bool IsSelected
    {
        get => _owner.IsSelected(Value);
        set
        {
            if (value == IsSelected) return;
            _owner.SetSelected(Value, value);
            NotifySelection();
        }
    }

    internal void NotifySelection() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));

    public event PropertyChangedEventHandler? PropertyChanged;
}
