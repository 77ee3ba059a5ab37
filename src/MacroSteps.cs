/*
 * Adds a bulk Replace to ObservableCollection that swaps all items and then raises one Reset
 * instead of a notification per item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Pulse.Core;

/// <summary>Observable steps that fire one change notification for bulk loads instead of one per step.</summary>
public sealed class MacroSteps : ObservableCollection<MacroStep>
{
    public MacroSteps() { }

    public MacroSteps(IEnumerable<MacroStep> steps) : base(steps) { }

    public void Replace(IEnumerable<MacroStep> steps)
    {
        // The sequence is materialized first, so one built from this same collection is read
        // before Clear empties it.
        var array = steps.ToArray();
        // This throws when called from a CollectionChanged handler while more than one handler is
        // subscribed.
        CheckReentrancy();
        // Editing Items directly raises nothing; the notifications below then announce the new
        // contents, and Reset makes ChangeTracker reconcile the whole list.
        Items.Clear();
        foreach (var step in array)
            Items.Add(step);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
