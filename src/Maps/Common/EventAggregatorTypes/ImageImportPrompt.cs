namespace Maps.Common.EventAggregatorTypes;

using System;
using System.Collections.Generic;

/// <summary>
/// Defines the base image import EventAggregation payload object.
/// </summary>
public class ImageImportPrompt
{
    /// <summary>
    /// Defines the importer that should be preferred.
    /// </summary>
    public ImporterType PriorityImporter;
    /// <summary>
    /// Each derived prompt sets the starting folder for the import dialog.
    /// </summary>
    public string InitialDirectory;
    /// <summary>
    /// Only the Arctis prompt sets this header; the other prompts leave it null.
    /// </summary>
    public string ImportDialogHeader;

    /// <summary>
    /// Notify that the import has successfully finished
    /// </summary>
    /// <param name="importedLayers">List of new layers that have been imported.</param>
    public void OnFinished(IList<Guid> importedLayers)
    {
        // If nothing is subscribed, the notification is silently dropped.
        if (Finished != null)
        {
            Finished(this, new ImageImportEventArgs(importedLayers));
        }
    }

    public event EventHandler<ImageImportEventArgs> Finished;
}
