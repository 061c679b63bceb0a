namespace Maps.Common.EventAggregatorTypes;

using System;
using System.Collections.Generic;

/// <summary>
/// Defines the events args that are raised on image import EventAggregator model.
/// </summary>
public class ImageImportEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ImageImportEventArgs"/> class.
    /// </summary>
    /// <param name="importedLayers">The importedLayers<see cref="IList{Guid}"/>.</param>
    public ImageImportEventArgs(IList<Guid> importedLayers)
    {
        // The list is kept as given, so receivers see the caller's own list.
        ImportedLayers = importedLayers;
    }

    public IList<Guid> ImportedLayers { get; }
}
