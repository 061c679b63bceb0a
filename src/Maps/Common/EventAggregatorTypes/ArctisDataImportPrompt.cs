namespace Maps.Common.EventAggregatorTypes;

using System.Windows;

/// <summary>
/// Defines the Arctis data import prompt. This contains Arctis data import specific options.
/// </summary>
public class ArctisDataImportPrompt : ImageImportPrompt
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ArctisDataImportPrompt"/> class.
    /// </summary>
    public ArctisDataImportPrompt(string initialDirectory = null)
    {
        // A null folder means no starting directory is chosen.
        this.InitialDirectory = initialDirectory;
        this.PriorityImporter = ImporterType.Arctis;
        this.ImportDialogHeader = "Select Arctis project to import";
    }
}
