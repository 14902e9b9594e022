/*
 * Shows navigation sections as rows with a visibility switch and saves the hidden tags plus the
 * current order through the visibility service. Each row calls back into Persist when its
 * IsVisible changes. Replace and Move events on the collection also persist, so reordering is
 * saved. Initialize rebuilds the rows in the service's order with saving suppressed, so the Clear
 * and Add calls during loading write nothing.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using SelmeBex.Domain.Security;
using SelmeBex.Services;

namespace SelmeBex.ViewModels;

public sealed class NavigationMenuSectionRow : INotifyPropertyChanged
{
    private readonly Action _onChanged;
    private bool _isVisible;
    public NavigationMenuSectionRow(string tag, string title, bool isVisible, Action onChanged)
    { Tag = tag; Title = title; _isVisible = isVisible; _onChanged = onChanged; }

    public string Tag { get; }
    public string Title { get; }
    public bool IsVisible
    {
        get => _isVisible;
        set {
            // Assigning the same value returns early, so no change event or save fires.
            if (_isVisible == value) return;
            _isVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            _onChanged();
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class NavigationMenuSettingsViewModel
{
    private readonly NavigationMenuVisibilityService _service;
    private bool _suppressSave;
    public ObservableCollection<NavigationMenuSectionRow> Sections { get; } = [];
    public NavigationMenuSettingsViewModel(NavigationMenuVisibilityService service)
    { _service = service; Sections.CollectionChanged += Sections_CollectionChanged; }

    public void Initialize()
    {
        // Reset in finally, so saving is re-enabled even if the service throws while loading.
        _suppressSave = true;
        try {
            Sections.Clear();
            var hidden = _service.GetHiddenTags();
            foreach (var tag in _service.GetOrderedTags(NavigationSectionCatalog.Tags))
                Sections.Add(new(tag, NavigationSectionCatalog.TitleFor(tag), !hidden.Contains(tag), Persist));
        } finally { _suppressSave = false; }
    }
    public void Persist()
    {
        if (_suppressSave) return;
        // Save gets the hidden tags and then the full order. For example, with sections A, B, C
        // and B switched off, it receives [B] and [A, B, C].
        _service.Save(Sections.Where(section => !section.IsVisible).Select(section => section.Tag), Sections.Select(section => section.Tag));
    }
    private void Sections_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    { if (e.Action is NotifyCollectionChangedAction.Replace or NotifyCollectionChangedAction.Move) Persist(); }
}
