/*
 * Loads one asset bundle from the CDN as a LoadBundleTask in a queue shared with its sibling
 * bundles. LoadBundle queues the download and polls progress each update. On completion,
 * LoadResources runs each update to pull the requested assets out, then releases the bundle unless
 * it is kept loaded. A failed download is queued again after the delays in the retry list, unless
 * the error is fatal. When the retries run out, pending requests are told the load failed and
 * ResourceStorage is informed.
 */
namespace Elravan.Rambo.Resources.CDN
{
    using System.Collections.Generic;
    using System.IO;

    using Log;

    using UnityEngine;
    using Network;
    using Elravan.Resources;
    using Common;

    using Elravan.Network.WebRequestBridge;

    internal class Bundle : Elravan.Resources.Bundle
    {
        /// <summary>
        /// Delays in seconds before each retry; its count is the number of retries.
        /// </summary>
        private List<float> _retryTiming;
        /// <summary>
        /// Index of the next delay in _retryTiming, which is reset to 0 on success, cancel and
        /// final failure.
        /// </summary>
        private int _currentLoadingAttempt;

        /// <summary>
        /// The current download task, which is null when no task exists or after the bundle has
        /// been released.
        /// </summary>
        private LoadBundleTask _bundle;
        private AdaptiveTaskQueue _taskQueue;

        public Bundle()
        {
            
        }

        internal void Init(string baseUrl, AdaptiveTaskQueue taskQueue, List<float> retries)
        {
            _retryTiming = retries;
            _taskQueue = taskQueue;

            // The version goes in before the extension. For Url "ui/menu.unity3d" and Version 7,
            // this gives "base/" + "ui/menu" + ".7" + ".unity3d" when baseUrl is "base/".
            Url = baseUrl + Url.Replace(".unity3d", string.Empty) + "." + Version + Path.GetExtension(Url);
        }

        protected override void UnloadBundle(bool ignoreFlag)
        {
            if (_bundle == null)
            {
                return;
            }

            // Still downloading: the task is taken out of the shared queue and the retry count is
            // reset.
            if (_bundle.Loader.AssetBundle == null)
            {
                _taskQueue.Remove(_bundle);
                _bundle = null;
                _currentLoadingAttempt = 0;
                return;
            }

            // With ignoreFlag set, the bundle is unloaded even if KeepLoaded is set, and objects
            // already loaded from it are unloaded as well.
            if (ignoreFlag)
            {
                ReleaseBundle(true);
                return;
            }

            if (Options != null && Options.KeepLoaded)
            {
                return;
            }

            // Unload(false) drops the bundle but leaves the assets already taken from it in
            // _loadedResources usable.
            ReleaseBundle(false);
        }

        private void ReleaseBundle(bool unloadAll)
        {
            _bundle.Loader.AssetBundle.Unload(unloadAll);

            if (_bundle.Loader.WebRequest != null)
            {
                _bundle.Loader.WebRequest.Dispose();
            }

            _bundle = null;
        }

        protected override void LoadBundle()
        {
            CreateRequest(0);

            // Runs once per subscription, because it removes itself from the update loop.
            UpdateProvider.Instance.UnSubscribeUpdate(LoadBundle);
        }

        public override void LoadingBundle()
        {
            // Reports progress each update while the download is pending.
            if (_onBundleLoadingProgress != null && _bundle != null && _bundle.Loader != null)
            {
                _onBundleLoadingProgress(Name, _bundle.Loader.GetProgress());
            }
        }

        private void CreateRequest(float delay)
        {
            // A new task is only made when none exists, so repeated calls during a download add
            // nothing to the queue.
            if (_bundle == null)
            {
				var webRequest = WebRequestFactory.Instance.CreateBundleRequest(Url, Version, Md5);
                // The start time handed to the loader is Time.time plus the retry delay, so a
                // retry made with delay 5 is given a time 5 seconds ahead.
                _bundle = new LoadBundleTask(new BundleLoader("bundle " + Name), webRequest, Time.time + delay);
                _bundle.Complete += LoaderOnComplete;
                _bundle.Error += LoaderOnError;
                _taskQueue.Add(_bundle);
                // The queue is started after each add, because a bundle may be the first to enter
                // it.
                _taskQueue.Start();
                
                UpdateProvider.Instance.SubscribeUpdate(LoadingBundle, false);
            }
            else if (_bundle.Loader.AssetBundle != null && _onBundleLoaded != null)
            {
                // The bundle is already resident, so the pending loaded callback fires once and is
                // cleared.
                _onBundleLoaded(Name);
                _onBundleLoaded = null;
            }
        }

        private void LoaderOnComplete(LoadBundleTask loadBundleTask)
        {
            loadBundleTask.Complete -= LoaderOnComplete;
            loadBundleTask.Error -= LoaderOnError;
            _currentLoadingAttempt = 0;

            // For a sprite atlas, every listed resource is taken out as a Sprite at once, and the
            // bundle is released straight after.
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

            // Progress polling gives way to pulling out assets on each update.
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

                // Each name is loaded as a Sprite, whatever type the request asked for.
                _loadedResources.Add(resource, _bundle.Loader.AssetBundle.LoadAsset(resource, typeof(Sprite)));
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

                // There is no task because the bundle was released or a download failed, so a new
                // download is started.
                if (_bundle == null)
                {
                    LoadBundle();
                    continue;
                }

                // The download is still running, so the request waits for a later update.
                if (_bundle.Loader.AssetBundle == null)
                {
                    continue;
                }

                if (Options != null && Options.SpriteAtlas)
                {
                    LoadAtlas();
                    // One atlas pass covers every resource, so the loop stops here.
                    break;
                }

                var loadedAsset = _bundle.Loader.AssetBundle.LoadAsset(request.ResourceName, request.ResourceType);
                _loadedResources.Add(request.ResourceName, loadedAsset);
            }

            ApplyRequests();

            // The bundle is released as soon as the assets have been pulled out, unless KeepLoaded
            // or the download is still running.
            if (_bundle != null && _bundle.Loader.AssetBundle != null)
            {
                UnloadBundle(false);
            }

            // The method stays on the update loop until _requestList is empty.
            if (_requestList.Count == 0)
            {
                UpdateProvider.Instance.UnSubscribeUpdate(LoadResources);
            }
        }

        /// <summary>
        /// A synchronous path: it succeeds only from the cache or from a bundle that is already
        /// resident. Otherwise it returns false and leaves the request to the asynchronous flow.
        /// </summary>
        protected override bool TryLoadNow(IResourceRequest request)
        {
            if (_loadedResources.ContainsKey(request.ResourceName))
            {
                request.ResourceLoaded(_loadedResources[request.ResourceName]);
                return true;
            }

            if (_bundle != null && _bundle.Loader.AssetBundle != null)
            {
                var loadedAsset = _bundle.Loader.AssetBundle.LoadAsset(request.ResourceName, request.ResourceType);
                _loadedResources.Add(request.ResourceName, loadedAsset);
                request.ResourceLoaded(loadedAsset);
                return true;
            }

            return false;
        }

        private void LoaderOnError(LoadBundleTask loadBundleTask)
        {
            loadBundleTask.Complete -= LoaderOnComplete;
            loadBundleTask.Error -= LoaderOnError;

            // _bundle is cleared so that CreateRequest below builds a fresh task.
            _bundle = null;
            _errorCode = (int) loadBundleTask.Loader.ErrorCode;

            // With delays [1, 5], the first failure retries after 1 second and the second after 5
            // seconds. The third finds 2 not less than 2 and gives up. A fatal error gives up at
            // once.
            if (_currentLoadingAttempt < _retryTiming.Count && loadBundleTask.Loader.ErrorCode != LoaderErrorCode.Fatal)
            {
                CreateRequest(_retryTiming[_currentLoadingAttempt]);
                Tracer.LogWarning(_currentLoadingAttempt + " fail download. retry after " + _retryTiming[_currentLoadingAttempt] + " seconds.", TagType.Network);
                _currentLoadingAttempt++;
            }
            else
            {
                Tracer.LogError(_currentLoadingAttempt + " fail download (" + Name + "). clear all resource handlers. " + loadBundleTask.Loader.ErrorCode, TagType.Network);
                // Reset so that the next round gets all its attempts, from the first delay.
                _currentLoadingAttempt = 0;
                SendNullForSubscribers();
                ResourceStorage.Instance.BundleLoadingError(this);
                UpdateProvider.Instance.UnSubscribeUpdate(LoadingBundle);
            }
        }

        private void SendNullForSubscribers()
        {
            // A copy is iterated, so _requestList may change during LoadingFailed calls without
            // upsetting the loop.
            var requestList = new List<IResourceRequest>(_requestList);
            for (var index = 0; index < requestList.Count; index++)
            {
                requestList[index].LoadingFailed();
            }
        }

        public override void Clear()
        {
            if (_bundle != null)
            {
                // The pending task is withdrawn from the shared queue before the base state is
                // cleared.
                _taskQueue.Remove(_bundle);
            }

            base.Clear();
        }
    }
}
