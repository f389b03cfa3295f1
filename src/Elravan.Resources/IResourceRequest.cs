/*
 * A bundle's view of one resource request: its name and type, and callbacks for success or
 * failure.
 */
namespace Elravan.Resources
{
    using System;

    public interface IResourceRequest
    {
        string ResourceName { get; }

        Type ResourceType { get; }

        void ResourceLoaded(UnityEngine.Object resource);

        void LoadingFailed();
    }
}
