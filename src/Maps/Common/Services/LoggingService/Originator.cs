namespace Maps.Common.Services.LoggingService
{
    /// <summary>
    /// Tags log entries with the part of the application they come from; the comment on each member
    /// names the layer it lives in.
    /// </summary>
    public enum Originator
    {
        /// <summary>
        /// Default value when no source is set.
        /// </summary>
        Undefined,

        /// <summary>
        /// Located in Core layer
        /// </summary>
        Core,

        /// <summary>
        /// Located in Services layer
        /// </summary>
        Analytics,

        /// <summary>
        /// Located in Services layer
        /// </summary>
        AvizoBridge,

        /// <summary>
        /// Located in Components layer
        /// </summary>
        Avizo2D,

        /// <summary>
        /// Located in Components layer
        /// </summary>
        ArrayTomography,

        /// <summary>
        /// Located in Components layer
        /// </summary>
        Tem,

        /// <summary>
        /// Located in Components layer
        /// </summary>
        Offline,

        /// <summary>
        /// Located in Components layer
        /// </summary>
        Saving,

        /// <summary>
        /// Located in Components layer
        /// </summary>
        Viewer,

        /// <summary>
        /// Located in Components layer
        /// </summary>
        Sem
    }
}
