/*
 * Replaces the whole contents in one step and raises a single Reset notification instead of one
 * event per item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SelmeBex.ViewModels;

public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ResetTo(IEnumerable<T> values)
    {
        Items.Clear();
        foreach (var value in values)
        {
            Items.Add(value);
        }

        // Writing through Items raises no events, so Count, the indexer and Reset must be
        // announced by hand afterwards.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
