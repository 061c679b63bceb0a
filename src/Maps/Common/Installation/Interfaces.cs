namespace Maps.Common.Installation
{
    /// <summary>
    /// Resolves a condition of the installation.
    /// </summary>
    public interface IConditionResolver
    {
        /// <summary>
        /// Returns a bool only; no reason is given when it is false.
        /// </summary>
        bool Resolve();
    }

    /// <summary>
    /// Validates the environment a plugin is installed on.
    /// </summary>
    public interface IPluginInstallationValidator
    {
        /// <summary>
        /// Returns a bool only, with no further detail.
        /// </summary>
        bool IsMicroscopePc();
    }
}
