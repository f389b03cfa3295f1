/*
 * Base for a kind of bundle that holds the manifest fields, a cache of loaded objects by resource
 * name, and the requests TryLoadNow could not answer at once. Kept requests and bundle loads are
 * served later by LoadResources and LoadBundle, which subclasses implement and which run each
 * frame once subscribed to UpdateProvider. Clear unsubscribes them, drops the cache, the requests
 * and the callbacks, and unloads. ApplyRequests is the shared step that hands cached objects to
 * waiting requests.
 */
namespace Elravan.Resources
{
    using System;
    using System.Collections.Generic;

    using Common;

    /// <summary>
    /// A bundle as the manifest describes it, with its cached objects and waiting requests.
    /// </summary>
    public abstract class Bundle
    {
        protected readonly Dictionary<string, UnityEngine.Object> _loadedResources = new Dictionary<string, UnityEngine.Object>();
        protected readonly List<IResourceRequest> _requestList = new List<IResourceRequest>();

        protected Action<string> _onBundleLoaded;
        protected Action<string, float> _onBundleLoadingProgress;
        protected int _errorCode;

        public string Name { get; set; }

        public string Url { get; set; }

        public int Version { get; set; }

        public string Md5 { get; set; }

        public List<string> Resources { get; set; }

        public BundleOptions Options { get; set; }

        public int ErrorCode
        {
            get { return _errorCode; }
        }

        public void LoadResource(IResourceRequest request)
        {
            if (!TryLoadNow(request))
            {
                _requestList.Add(request);
                // allowDuplicate is false, so any number of waiting requests subscribes
                // LoadResources only once.
                UpdateProvider.Instance.SubscribeUpdate(LoadResources, false);
            }
        }

        public void Load(Action<string> onLoaded, Action<string, float> onProgress)
        {
            // A second Load overwrites the callbacks of the first, so only the latest onLoaded and
            // onProgress are kept.
            _onBundleLoaded = onLoaded;
            _onBundleLoadingProgress = onProgress;
            UpdateProvider.Instance.SubscribeUpdate(LoadBundle, false);
        }

        public void Unload(bool ignoreFlag)
        {
            UnloadBundle(ignoreFlag);
        }

        public abstract void LoadingBundle();

        public virtual void Clear()
        {
            _loadedResources.Clear();
            _requestList.Clear();
            _onBundleLoaded = null;
            _onBundleLoadingProgress = null;
            UpdateProvider.Instance.UnSubscribeUpdate(LoadBundle);
            UpdateProvider.Instance.UnSubscribeUpdate(LoadResources);
            // With all three actions removed, no per-frame work of this bundle remains after
            // Clear.
            UpdateProvider.Instance.UnSubscribeUpdate(LoadingBundle);
            UnloadBundle(true);
        }

        protected abstract void LoadBundle();

        protected abstract void LoadResources();

        protected abstract void UnloadBundle(bool ignoreFlag);

        protected abstract bool TryLoadNow(IResourceRequest request);

        /// <summary>
        /// Hands each waiting request whose resource is cached its object.
        /// </summary>
        protected void ApplyRequests()
        {
            // Loops over a copy because answered requests are removed from _requestList inside the
            // loop.
            foreach (var request in _requestList.ToArray())
            {
                UnityEngine.Object resource;
                if (_loadedResources.TryGetValue(request.ResourceName, out resource))
                {
                    _requestList.Remove(request);
                    request.ResourceLoaded(resource);
                }
            }
        }
    }
}
