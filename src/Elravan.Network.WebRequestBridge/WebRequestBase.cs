/*
 * Wraps one UnityWebRequest GET so a caller can send it, poll IsDone, Progress and Error, read the
 * bytes and check them against an optional MD5 hex string.
 */
namespace Elravan.Network.WebRequestBridge
{
    using System;
    using System.Security.Cryptography;

    using UnityEngine.Networking;

    /// <summary>
    /// A GET of the url through the engine's UnityWebRequest.
    /// </summary>
    public class WebRequestBase
    {
        private readonly UnityWebRequest _request;
        private readonly string _md5;

        public WebRequestBase(string url, string md5)
        {
            _request = UnityWebRequest.Get(url);
            _md5 = md5;
        }

        public bool IsDisposed { get; private set; }

        public bool IsDone
        {
            get { return _request.isDone; }
        }

        public string Error
        {
            get { return _request.error; }
        }

        public float Progress
        {
            get { return _request.downloadProgress; }
        }

        public byte[] Data
        {
            get { return _request.downloadHandler.data; }
        }

        public void Send()
        {
            _request.SendWebRequest();
        }

        public bool Md5Matches()
        {
            // A null md5 skips the check; otherwise the hex hash of Data is compared ignoring
            // case, so upper- and lower-case hashes in a manifest both match.
            return _md5 == null || string.Equals(_md5, Convert.ToHexString(MD5.HashData(Data)), StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
            IsDisposed = true;
            _request.Dispose();
        }
    }
}
