namespace Elravan.Resources
{
    using System;

    /// <summary>
    /// The game's entry point: finds the bundle that lists a resource and loads it from there.
    /// </summary>
    public class ResourceStorage
    {
        private BundleCollection _bundles = new BundleCollection();

        public static ResourceStorage Instance { get; } = new ResourceStorage();

        /// <summary>
        /// Raised after a bundle's final failure; the bundle tells its name and error code.
        /// </summary>
        public event Action<Bundle> BundleFailed;

        public void SetBundleCollection(BundleCollection bundles)
        {
            _bundles = bundles;
        }

        /// <summary>
        /// The callback gets the object, or null when no bundle lists the name or loading fails.
        /// </summary>
        public void LoadResource(string name, Type type, Action<UnityEngine.Object> callback)
        {
            var bundle = _bundles.FindByResource(name);
            if (bundle == null)
            {
                callback(null);
                return;
            }

            bundle.LoadResource(new ResourceRequest(name, type, callback));
        }

        public void LoadBundle(string name, Action<string> onLoaded, Action<string, float> onProgress)
        {
            _bundles.FindByName(name).Load(onLoaded, onProgress);
        }

        public void UnloadBundle(string name, bool ignoreFlag)
        {
            _bundles.FindByName(name).Unload(ignoreFlag);
        }

        public void Clear()
        {
            foreach (var bundle in _bundles.Bundles)
            {
                bundle.Clear();
            }
        }

        public void BundleLoadingError(Bundle bundle)
        {
            // Cleared so that it is not downloaded again until asked anew.
            bundle.Clear();
            BundleFailed?.Invoke(bundle);
        }

        private class ResourceRequest : IResourceRequest
        {
            private readonly Action<UnityEngine.Object> _callback;

            public ResourceRequest(string name, Type type, Action<UnityEngine.Object> callback)
            {
                ResourceName = name;
                ResourceType = type;
                _callback = callback;
            }

            public string ResourceName { get; private set; }

            public Type ResourceType { get; private set; }

            public void ResourceLoaded(UnityEngine.Object resource)
            {
                _callback(resource);
            }

            public void LoadingFailed()
            {
                _callback(null);
            }
        }
    }
}
