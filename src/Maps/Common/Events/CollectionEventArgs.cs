using System;
using System.Collections;
using System.Collections.Generic;

namespace Maps.Common.Events;

/// <summary>
/// Collection event arguments.
/// </summary>
public class
    CollectionEventArgs : EventArgs
{
    /// <summary>
    ///     Construct a collection event argument from an IList.
    /// </summary>
    /// <param name="items"> To wrap. </param>
    public CollectionEventArgs(IList items)
    {
        // The list is stored as given, without a copy or a null check.
        Items = items;
    }

    /// <summary>
    ///     List of items in the collection.
    /// </summary>
    public IList Items {get;}
}
