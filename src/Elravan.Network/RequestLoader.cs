/*
 * Defers a web request until a start time, then polls it once a frame through the shared update
 * loop and raises one of its events when it finishes. Load subscribes Watch, and Watch sends the
 * request when Time.time reaches the start time. It waits for IsDone, unsubscribes, then checks
 * the transfer error, md5 and ReadData in that order. Close unsubscribes and disposes.
 */
namespace Elravan.Network
{
    using System;

    using Common;
    using Log;
    using UnityEngine;
    using WebRequestBridge;

    /// <summary>
    /// Sends a request once its start time comes and watches it from the update loop; Complete or
    /// Error is raised once, never inside Load and never after the request is disposed.
    /// </summary>
    public class RequestLoader
    {
        private readonly string _name;
        private float _startTime;
        private bool _sent;

        public RequestLoader(string name)
        {
            _name = name;
        }

        public event Action<RequestLoader> Complete;

        public event Action<RequestLoader> Error;

        public WebRequestBase WebRequest { get; private set; }

        public LoaderErrorCode ErrorCode { get; private set; }

        public void Load(WebRequestBase request)
        {
            // Time.time is never below 0, so this sends on the first Watch frame.
            Load(request, 0);
        }

        public void Load(WebRequestBase request, float startTime)
        {
            WebRequest = request;
            _startTime = startTime;
            // Duplicates are refused, so a second Load keeps one Watch and only replaces the
            // request and start time.
            UpdateProvider.Instance.SubscribeUpdate(Watch, false);
        }

        public float GetProgress()
        {
            return WebRequest == null ? 0 : WebRequest.Progress;
        }

        public void Close()
        {
            UpdateProvider.Instance.UnSubscribeUpdate(Watch);
            WebRequest.Dispose();
        }

        /// <summary>
        /// Reads the downloaded data; false when it is not what was asked for.
        /// </summary>
        protected virtual bool ReadData()
        {
            return true;
        }

        private void Watch()
        {
            // A request disposed from outside ends the watch without raising either event.
            if (WebRequest.IsDisposed)
            {
                UpdateProvider.Instance.UnSubscribeUpdate(Watch);
                return;
            }

            if (!_sent)
            {
                if (Time.time < _startTime)
                {
                    return;
                }

                WebRequest.Send();
                _sent = true;
            }

            if (!WebRequest.IsDone)
            {
                return;
            }

            // Unsubscribing first lets a handler call Load again; the new Watch then runs from the
            // next frame.
            UpdateProvider.Instance.UnSubscribeUpdate(Watch);
            // ReadData runs only after a clean transfer with a matching md5.
            var failure = WebRequest.Error ?? (!WebRequest.Md5Matches() ? "md5 mismatch" : ReadData() ? null : "the data is not a bundle");
            if (failure == null)
            {
                Complete?.Invoke(this);
                return;
            }

            // An HTTP error gives Transfer; an md5 mismatch or a false ReadData gives Fatal.
            ErrorCode = WebRequest.Error != null ? LoaderErrorCode.Transfer : LoaderErrorCode.Fatal;
            Tracer.LogWarning(_name + ": " + failure, TagType.Network);
            Error?.Invoke(this);
        }
    }
}
