namespace Maps.Common.Utils.Logging
{
    /// <summary>
    /// Categories to use when publishing log messages. These map to configured trace listeners.
    /// Refer to the EL configuration file under the Logging element.
    /// </summary>
    public class Categories
    {
        /// <summary>
        /// These values must match the category names in the Logging configuration, or the entries
        /// will not reach any listener.
        /// </summary>
        public const string All = "All";
        public const string Communication = "Communication";
        public const string Configuration = "Configuration";
        public const string Developer1 = "Developer1";
        public const string Developer2 = "Developer2";
        public const string Hardware = "Hardware";
        public const string InternalError = "InternalError";
        public const string MethodInvocation = "MethodInvocation";
        public const string Notification = "Notification";
        public const string Parameter = "Parameter";
        public const string Service = "Service";
        public const string Startup = "Startup";
        public const string StateChange = "StateChange";
        public const string Synchronization = "Synchronization";
    }
}
