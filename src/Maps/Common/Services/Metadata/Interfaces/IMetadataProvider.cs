#region Using Directives

using System;

#endregion

namespace Maps.Common.Services.Metadata.Interfaces
{
    /// <summary>
    /// Defines the contract for all metadata providers
    /// </summary>
    public interface IMetadataProvider
    {
        /// <summary>
        /// Checks if the provider is able to provide a resource of the specified
        /// type.
        /// </summary>
        /// <param name="metadataType">Resource type.</param>
        /// <returns>
        /// True if the provider has the requested resource type, otherwise false.
        /// </returns>
        bool CanServe(Type metadataType);
    }
}
