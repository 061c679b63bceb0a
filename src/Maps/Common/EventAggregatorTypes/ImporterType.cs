namespace Maps.Common.EventAggregatorTypes
{
    /// <summary>
    /// The kinds of importers.
    /// </summary>
    public enum ImporterType
    {
        /// <summary>
        /// Explicit values keep the numbers stable. Unknown is 0, the value of an unset field.
        /// </summary>
        Unknown = 0,
        Standard = 1,
        Alrinor = 2,
        Zenveto = 3,
        Arctis = 4,
        Dicom = 5
    }
}
