namespace Maps.Common.EventAggregatorTypes;

/// <summary>
/// Defines the ZENVETO data import prompt. This contains ZENVETO data import specific options.
/// </summary>
public class ZenvetoDataImportPrompt : ImageImportPrompt
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ZenvetoDataImportPrompt"/> class.
    /// </summary>
    public ZenvetoDataImportPrompt(string initialDirectory = null)
    {
        // A null folder means no starting directory is chosen.
        this.InitialDirectory = initialDirectory;
        this.PriorityImporter = ImporterType.Zenveto;
    }
}
