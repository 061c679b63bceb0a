namespace Maps.Common.PerseusBase.Settings
{
    /// <summary>
    /// Interface for holding our adhoc pipeline parameters. This needs to be replaced when we have a central
    /// repository for all pipeline parameters.  This is a poor man's version that allows us to at least
    /// stuff our histogram settings into something that can be persisted.
    /// </summary>
    public interface IHistogramSettings
    {
        /// <summary>
        /// Percent values. The matching WhiteTailSet and BlackTailSet flags are get-only.
        /// </summary>
        float WhiteTailPercent { get; set; }
        float BlackTailPercent { get; set; }
        bool WhiteTailSet { get; }
        bool BlackTailSet { get;}
    }

    /// <summary>
    /// The setting of the microscope processing service.
    /// </summary>
    public interface IProcessingServiceSettings
    {
        string ServiceAddress { get; set; }
        /// <summary>
        /// TCP ports run from 0 to 65535, which an int does not enforce.
        /// </summary>
        int ServicePort { get; set; }
    }
}
