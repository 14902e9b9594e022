/*
 * Keeps the list of saved calculator calculations in step with the stored user preferences and
 * tracks which entry is open. LoadAsync fills the list once. SaveAsync and DeleteAsync rewrite the
 * preferences through UpdateAsync and then rebuild the list from the returned copy, so both stay
 * ordered newest first. Opening an entry records it and raises CalculationApplyRequested so a
 * listener can apply it. ApplyEditorFormToOpenedAsync stores nothing until SetDraftForm has
 * supplied a form. SavedStatus holds a short message after each action.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.UnitEconomics;
using SelmeBex.Services;

namespace SelmeBex.ViewModels;

public sealed record CalculatorBreakdownLine(string Label, string Value);

public sealed class CalculatorHistoryViewModel : INotifyPropertyChanged
{
    private readonly UserPreferencesService _preferencesService;
    private CalculatorSavedCalculation? _openedCalculation;
    private bool _loaded;
    /// <summary>
    /// Latest form passed to SetDraftForm. While it is null, ApplyEditorFormToOpenedAsync does
    /// nothing.
    /// </summary>
    private CalculatorSavedCalculation? _draftForm;

    public ObservableCollection<CalculatorSavedCalculation> SavedCalculations { get; } = new();

    public CalculatorHistoryViewModel(UserPreferencesService preferencesService)
    {
        _preferencesService = preferencesService;
    }

    public event Action<CalculatorSavedCalculation>? CalculationApplyRequested;

    public CalculatorSavedCalculation? OpenedCalculation
    {
        get => _openedCalculation;
        private set => SetField(ref _openedCalculation, value);
    }

    public string SavedStatus
    {
        get => _savedStatus;
        private set => SetField(ref _savedStatus, value);
    }

    private string _savedStatus = "";

    /// <summary>
    /// Computed from Count with no notifications of their own; Replace raises both after each
    /// rebuild.
    /// </summary>
    public bool HasCalculations => SavedCalculations.Count > 0;

    public bool IsEmpty => SavedCalculations.Count == 0;

    public async Task LoadAsync()
    {
        if (_loaded)
        {
            return;
        }

        // Set before the await, so a second call made while the first is still pending returns
        // early instead of loading twice.
        _loaded = true;
        var preferences = await _preferencesService.LoadAsync();
        Replace(preferences.CalculatorCalculations);
        // N0 adds group separators with no decimals, e.g. 1234 entries shows as "1,234" under an
        // English culture.
        SavedStatus = SavedCalculations.Count == 0
            ? ""
            : $"Расчётов в истории: {SavedCalculations.Count:N0}.";
    }

    public void Open(CalculatorSavedCalculation entry)
    {
        OpenedCalculation = entry;
        SavedStatus = $"Открыт расчёт «{entry.Name}».";
        // Raised after the status update, so listeners see the entry as already opened.
        CalculationApplyRequested?.Invoke(entry);
    }

    public void CloseOpened()
    {
        OpenedCalculation = null;
    }

    public async Task SaveAsync(CalculatorSavedCalculation entry)
    {
        // Saved under another name, an entry that is already listed stays, and the save adds a new one.
        if (SavedCalculations.Any(item => string.Equals(item.Id, entry.Id, StringComparison.Ordinal)
            && !string.Equals(item.Name, entry.Name, StringComparison.Ordinal)))
        {
            // The fresh Id is 32 hex digits without hyphens. Since no stored entry has it, the
            // Where below removes nothing.
            entry = entry with { Id = Guid.NewGuid().ToString("N") };
        }

        // Drops any stored entry with the same Id, appends the new one and sorts newest first.
        // Saving again under an unchanged name therefore replaces the entry rather than
        // duplicating it.
        var updated = await _preferencesService.UpdateAsync(preferences => preferences with
        {
            CalculatorCalculations = preferences.CalculatorCalculations
                .Where(item => !string.Equals(item.Id, entry.Id, StringComparison.Ordinal))
                .Append(entry)
                .OrderByDescending(item => item.UpdatedAt)
                .ToArray(),
        });
        // Rebuilt from the returned preferences rather than edited in place, so the list matches
        // what was stored.
        Replace(updated.CalculatorCalculations);
        // Looks up the entry just appended, so OpenedCalculation refers to the instance now held
        // in the list.
        OpenedCalculation = SavedCalculations.First(item => string.Equals(item.Id, entry.Id, StringComparison.Ordinal));
        SavedStatus = $"Расчёт «{entry.Name}» сохранён.";
    }

    /// <summary>
    /// The form the save dialog would store, rebuilt on each marketplace switch in the dialog.
    /// </summary>
    public void SetDraftForm(CalculatorSavedCalculation form) => _draftForm = form;

    /// <summary>
    /// Stores the draft form over the opened entry, keeping its Id, name and description.
    /// </summary>
    public Task ApplyEditorFormToOpenedAsync() =>
        OpenedCalculation is { } opened && _draftForm is { } form
            ? SaveAsync(form with { Id = opened.Id, Name = opened.Name, Description = opened.Description })
            : Task.CompletedTask;

    public async Task DeleteAsync(CalculatorSavedCalculation entry)
    {
        var updated = await _preferencesService.UpdateAsync(preferences => preferences with
        {
            CalculatorCalculations = preferences.CalculatorCalculations
                .Where(item => !string.Equals(item.Id, entry.Id, StringComparison.Ordinal))
                .OrderByDescending(item => item.UpdatedAt)
                .ToArray(),
        });
        Replace(updated.CalculatorCalculations);
        // With nothing open, the left side is null and the comparison is false, so the opened
        // state is cleared only when the deleted entry is the open one.
        if (string.Equals(OpenedCalculation?.Id, entry.Id, StringComparison.Ordinal))
        {
            OpenedCalculation = null;
        }
        SavedStatus = $"Расчёт «{entry.Name}» удалён.";
    }

    private void Replace(IEnumerable<CalculatorSavedCalculation> calculations)
    {
        SavedCalculations.Clear();
        // Sorted again because the loaded preferences may arrive in any order. Clear followed by
        // Add raises one collection event per item, unlike BulkObservableCollection.ResetTo.
        foreach (var calculation in calculations.OrderByDescending(item => item.UpdatedAt))
        {
            SavedCalculations.Add(calculation);
        }

        RaisePropertyChanged(nameof(HasCalculations));
        RaisePropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Returns false and raises nothing when the new value equals the old one under default
    /// equality; otherwise it stores the value and notifies under the calling property's name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    private void RaisePropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
