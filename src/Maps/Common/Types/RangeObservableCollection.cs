/*
 * An ObservableCollection that adds many items and raises a single Reset CollectionChanged
 * afterwards, instead of one Add event per item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Maps.Common.Types;

public class RangeObservableCollection<T> : ObservableCollection<T>
{
    private bool suppressNotification;

    public RangeObservableCollection(IEnumerable<T> list) => AddRange(list);

    /// <summary>
    /// While the flag is set, the per-item CollectionChanged events from Add are dropped. The
    /// PropertyChanged notifications for Count and the indexer still go out for each item.
    /// </summary>
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (!suppressNotification)
        {
            base.OnCollectionChanged(e);
        }
    }

    public void AddRange(IEnumerable<T> list)
    {
        if (list == null)
        {
            throw new ArgumentNullException(nameof(list));
        }

        suppressNotification = true;

        foreach (var item in list)
        {
            Add(item);
        }

        suppressNotification = false;
#pragma warning disable 618
        // Reset tells listeners to reread the whole collection; it is raised even when the list
        // was empty.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
#pragma warning restore 618
    }
}
