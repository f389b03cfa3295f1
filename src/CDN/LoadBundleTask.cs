/*
 * Adapts a BundleLoader and its web request into a queue task. Start subscribes to the loader and
 * begins the load with the given start time. On the first outcome, it detaches its own handlers
 * and raises Complete or Error once with itself. Stop closes the loader, and GetProgress reads the
 * loader's progress.
 */
namespace Elravan.Rambo.Resources.CDN
{
    using System;

    using Common;

    using Network;

    using Elravan.Network.WebRequestBridge;

    internal class LoadBundleTask : ITask<LoadBundleTask>
    {
        private readonly WebRequestBase _bundleRequest;

        /// <summary>
        /// Start time handed to the loader; the CDN Bundle sets it to Time.time plus the retry
        /// delay.
        /// </summary>
        private readonly float _time;

        public LoadBundleTask(BundleLoader loader, WebRequestBase bundleRequest, float time)
        {
            _time = time;
            Loader = loader;
            _bundleRequest = bundleRequest;
        }

        public Action<LoadBundleTask> Complete { get; set; }

        public Action<LoadBundleTask> Error { get; set; }

        public int Priority { get; set; }

        public BundleLoader Loader { get; private set; }

        public void Start()
        {
            Loader.Complete += LoaderOnComplete;
            Loader.Error += LoaderOnError;
            // Handlers are attached before Load, so an outcome raised during Load is not lost.
            Loader.Load(_bundleRequest, _time);
        }

        private void LoaderOnError(RequestLoader requestLoader)
        {
            // Detaching first means a later loader event cannot raise a second outcome.
            Loader.Complete -= LoaderOnComplete;
            Loader.Error -= LoaderOnError;
            if (Error != null)
            {
                Error(this);
            }
        }

        private void LoaderOnComplete(RequestLoader requestLoader)
        {
            Loader.Complete -= LoaderOnComplete;
            Loader.Error -= LoaderOnError;

            if (Complete != null)
            {
                Complete(this);
            }
        }

        public void Stop()
        {
            Loader.Close();
        }

        public float GetProgress()
        {
            return Loader.GetProgress();
        }
    }
}
