/*
 * Loads an asset bundle straight from a remote URL, with no shared queue, versioned URL or
 * retries. It follows the same flow as the CDN bundle: download with progress polling, pull out
 * assets each update, then release. On failure, every pending request is given a null asset.
 */
namespace Elravan.Rambo.Resources.Remote
{
    using Log;

    using UnityEngine;
    using Network;
    using Elravan.Resources;
    using Common;

    using Elravan.Network.WebRequestBridge;

    public class Bundle : Elravan.Resources.Bundle
    {
        private BundleLoader _bundle;

        public Bundle()
        {
        }

        public void Init(string baseUrl)
        {
            // Only the base prefix is added; the version is not put into the name.
            Url = baseUrl + Url;
        }

        protected override void UnloadBundle(bool ignoreFlag)
        {
            if (_bundle == null)
            {
                return;
            }

            // The download is still running, so progress polling stops and the request is
            // disposed.
            if (_bundle.AssetBundle == null)
            {
                UpdateProvider.Instance.UnSubscribeUpdate(LoadingBundle);
                _bundle.WebRequest.Dispose();
                _bundle = null;
                return;
            }

            // ignoreFlag forces a full unload, even when KeepLoaded is set.
            if (ignoreFlag)
            {
                ReleaseBundle(true);
                return;
            }

            if (Options != null && Options.KeepLoaded)
            {
                return;
            }

            ReleaseBundle(false);
        }

        private void ReleaseBundle(bool unloadAll)
        {
            _bundle.AssetBundle.Unload(unloadAll);
            _bundle.WebRequest.Dispose();
            _bundle = null;
        }

        protected override void LoadBundle()
        {
            if (_bundle == null)
            {
                var webRequest = WebRequestFactory.Instance.CreateBundleRequest(Url);
                _bundle = new BundleLoader("bundle " + Name);
                _bundle.Complete += LoaderOnComplete;
                _bundle.Error += LoaderOnError;
                _bundle.Load(webRequest);
                
                UpdateProvider.Instance.SubscribeUpdate(LoadingBundle, false);
            }
            else if (_bundle.AssetBundle != null && _onBundleLoaded != null)
            {
                _onBundleLoaded(Name);
                _onBundleLoaded = null;
            }

            // Runs once per subscription; it removes itself in both branches.
            UpdateProvider.Instance.UnSubscribeUpdate(LoadBundle);
        }

        public override void LoadingBundle()
        {
            if (_onBundleLoadingProgress != null)
            {
                _onBundleLoadingProgress(Name, _bundle.GetProgress());
            }
        }

        private void LoaderOnComplete(RequestLoader requestLoader)
        {
            requestLoader.Complete -= LoaderOnComplete;
            requestLoader.Error -= LoaderOnError;

            if (Options != null && Options.SpriteAtlas)
            {
                LoadAtlas();
                UnloadBundle(false);
            }

            if (_onBundleLoaded != null)
            {
                _onBundleLoaded(Name);
                _onBundleLoaded = null;
            }

            UpdateProvider.Instance.SubscribeUpdate(LoadResources, false);
            UpdateProvider.Instance.UnSubscribeUpdate(LoadingBundle);
        }

        private void LoadAtlas()
        {
            foreach (var resource in Resources)
            {
                if (_loadedResources.ContainsKey(resource))
                {
                    continue;
                }

                var loadedAsset = _bundle.AssetBundle.LoadAsset(resource, typeof(Sprite));
                _loadedResources.Add(resource, loadedAsset);
            }
        }

        protected override void LoadResources()
        {
            foreach (var request in _requestList)
            {
                if (_loadedResources.ContainsKey(request.ResourceName))
                {
                    continue;
                }

                if (_bundle == null)
                {
                    LoadBundle();
                    continue;
                }

                if (_bundle.AssetBundle == null)
                {
                    continue;
                }

                // One atlas pass covers every listed resource, so the loop stops here.
                if (Options != null && Options.SpriteAtlas)
                {
                    LoadAtlas();
                    break;
                }

                var loadedAsset = _bundle.AssetBundle.LoadAsset(request.ResourceName, request.ResourceType);
                _loadedResources.Add(request.ResourceName, loadedAsset);
            }

            ApplyRequests();

            // The bundle is released once assets are pulled out, unless KeepLoaded is set.
            if (_bundle != null && _bundle.AssetBundle != null)
            {
                UnloadBundle(false);
            }

            if (_requestList.Count == 0)
            {
                UpdateProvider.Instance.UnSubscribeUpdate(LoadResources);
            }
        }

        /// <summary>
        /// Succeeds only from the cache or a resident bundle; otherwise the request waits for the
        /// asynchronous flow.
        /// </summary>
        protected override bool TryLoadNow(IResourceRequest request)
        {
            if (_loadedResources.ContainsKey(request.ResourceName))
            {
                request.ResourceLoaded(_loadedResources[request.ResourceName]);
                return true;
            }

            if (_bundle != null && _bundle.AssetBundle != null)
            {
                var loadedAsset = _bundle.AssetBundle.LoadAsset(request.ResourceName, request.ResourceType);
                _loadedResources.Add(request.ResourceName, loadedAsset);
                request.ResourceLoaded(loadedAsset);
                return true;
            }

            return false;
        }

        private void LoaderOnError(RequestLoader requestLoader)
        {
            requestLoader.Complete -= LoaderOnComplete;
            requestLoader.Error -= LoaderOnError;

            // No retry is made: the loader is dropped and failure goes straight to the
            // subscribers.
            _bundle = null;
            Tracer.LogError(" fail download. send null to resources", TagType.Network);
            SendNullForSubscribers();
            UpdateProvider.Instance.UnSubscribeUpdate(LoadingBundle);
        }

        private void SendNullForSubscribers()
        {
            foreach (var request in _requestList)
            {
                if (_loadedResources.ContainsKey(request.ResourceName))
                {
                    continue;
                }

                // A null is cached under each unserved name. Later requests for that name hit the
                // cache in TryLoadNow and LoadResources and get null without a new download.
                _loadedResources.Add(request.ResourceName, null);
            }

            ApplyRequests();
        }
    }
}
