// Stand-in for the Unity engine, the host program: only the members this project calls. A stand-in
// bundle is text: the line "UnityFS", then one asset name a line.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;

    public class Object
    {
        public string name { get; set; }
    }

    public class Sprite : Object
    {
    }

    public class AssetBundle
    {
        private readonly List<string> _assets;

        private AssetBundle(List<string> assets)
        {
            _assets = assets;
        }

        /// <summary>
        /// Unity parses the binary bundle format; this stub reads the bytes as UTF-8 text, gives
        /// null unless the first line is UnityFS, and takes each later line as an asset name.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var lines = Encoding.UTF8.GetString(binary).Split('\n').Select(line => line.Trim()).ToList();
            return lines[0] == "UnityFS" ? new AssetBundle(lines.Skip(1).ToList()) : null;
        }

        public Object LoadAsset(string name, Type type)
        {
            if (!_assets.Contains(name))
            {
                return null;
            }

            // Unlike Unity, which returns the asset stored in the bundle, this stub makes a new
            // object of the requested type for any listed name.
            var asset = (Object)Activator.CreateInstance(type);
            asset.name = name;
            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            // The argument is ignored here; in Unity, true also destroys objects already loaded
            // from the bundle.
            _assets.Clear();
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float time
        {
            get { return (float)Clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.WriteLine("warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("error: " + message);
        }
    }
}

namespace UnityEngine.Networking
{
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    /// <summary>
    /// A real HTTP GET through HttpClient, run in the background and polled through isDone.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();

        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly string _url;
        private long _received;
        private long _length;
        private volatile bool _done;

        private UnityWebRequest(string url)
        {
            _url = url;
        }

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public bool isDone
        {
            get { return _done; }
        }

        public string error { get; private set; }

        public float downloadProgress
        {
            get { return _length > 0 ? (float)Interlocked.Read(ref _received) / _length : 0; }
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        public void SendWebRequest()
        {
            Task.Run(Download);
        }

        public void Dispose()
        {
            _cancel.Cancel();
        }

        private async Task Download()
        {
            try
            {
                using (var response = await Client.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, _cancel.Token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                    else
                    {
                        _length = response.Content.Headers.ContentLength ?? 0;
                        var stream = await response.Content.ReadAsStreamAsync(_cancel.Token);
                        var data = new MemoryStream();
                        var buffer = new byte[4096];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, _cancel.Token)) > 0)
                        {
                            data.Write(buffer, 0, read);
                            Interlocked.Add(ref _received, read);
                        }

                        downloadHandler.data = data.ToArray();
                    }
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }

            _done = true;
        }
    }
}
