namespace Maps.Common.EventAggregatorTypes;

/// <summary>
/// Defines the Alrinor data import prompt. This contains Alrinor data import specific options.
/// </summary>
public class AlrinorDataImportPrompt : ImageImportPrompt
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AlrinorDataImportPrompt"/> class.
    /// </summary>
    public AlrinorDataImportPrompt(string initialDirectory = "D:\\")
    {
        // Unless the caller passes a folder, the dialog opens at the default drive root.
        this.InitialDirectory = initialDirectory;
        this.PriorityImporter = ImporterType.Alrinor;

    }
}
