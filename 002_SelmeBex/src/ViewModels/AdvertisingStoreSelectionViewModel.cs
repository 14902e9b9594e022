using System.Collections.ObjectModel;
using System.ComponentModel;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Advertising;

namespace SelmeBex.ViewModels;

/// <summary>
/// The store picker of the advertising workspace. Picking a store makes it the active store, which
/// the advertising view models read on their next load.
/// </summary>
public sealed class AdvertisingStoreSelectionViewModel : INotifyPropertyChanged
{
    private readonly AdvertisingStoreSelectionService _service;
    private WbSearchStoreOption? _selectedStore;

    public AdvertisingStoreSelectionViewModel(AdvertisingStoreSelectionService service)
    {
        _service = service;
        Refresh();
    }

    public ObservableCollection<WbSearchStoreOption> Stores { get; } = [];

    public bool HasStores => Stores.Count > 0;

    public WbSearchStoreOption? SelectedStore
    {
        get => _selectedStore;
        set
        {
            // A null written by the list while it is rebuilt is ignored.
            if (value is null || Equals(value, _selectedStore)) return;
            _selectedStore = value;
            OnPropertyChanged(nameof(SelectedStore));
            if (!_service.SelectStore(value.Id)) return;
            StoreChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Raised after the user picks another store.
    /// </summary>
    public event EventHandler? StoreChanged;

    /// <summary>
    /// Rereads the WB and Ozon stores and selects the active one, or the first.
    /// </summary>
    public void Refresh()
    {
        Stores.Clear();
        foreach (var store in _service.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon))
        {
            Stores.Add(new WbSearchStoreOption(store.Id, store.Name, store.Marketplace));
        }
        var activeId = _service.GetActiveStore()?.Id;
        _selectedStore = Stores.FirstOrDefault(option => option.Id == activeId) ?? Stores.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedStore));
        OnPropertyChanged(nameof(HasStores));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
