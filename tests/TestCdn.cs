/*
 * A local HTTP server for tests that serves generated bundle files and a JSON manifest to the CDN
 * or Remote bundle provider, logging each request with its Time.time. Add builds files and
 * manifest entries, Start hands the manifest to a provider and installs its collection in
 * ResourceStorage.Instance, Frames pumps UpdateProvider.Instance until a condition holds, and
 * Dispose clears storage and closes the listener. Tests run one at a time because they share these
 * static instances.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Elravan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Common;
    using Rambo.Resources;
    using Resources;
    using UnityEngine;
    using Xunit;

    // Serves stand-in bundles under their CDN and Remote names and records each request; while
    // Hold is set, a response stops after half the file until Release.
    internal sealed class TestCdn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly SemaphoreSlim _release = new SemaphoreSlim(0);
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly List<string> _manifest = new List<string>();
        private readonly List<(string Path, float Time)> _hits = new List<(string, float)>();
        /// <summary>
        /// Number of upcoming requests to answer with 503; each request decrements it, so it goes
        /// negative once used up.
        /// </summary>
        private int _failures;

        public TestCdn()
        {
            // Binding to port 0 lets the OS choose a free port, which is read and then released so
            // HttpListener can claim it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        public bool Hold { get; set; }

        public List<(string Path, float Time)> Hits
        {
            get { lock (_hits) return _hits.ToList(); }
        }

        // file null leaves the bundle missing; md5 null takes the file's own.
        public void Add(string name, string options, string[] assets, string file = "", string md5 = null)
        {
            // The empty-string default generates content: assets {"a","b"} give "UnityFS\na\nb".
            file = file == "" ? "UnityFS\n" + string.Join("\n", assets) : file;
            if (file != null)
            {
                // The same bytes are served under both the plain name and the version-1 name.
                _files[name + ".unity3d"] = _files[name + ".1.unity3d"] = Encoding.UTF8.GetBytes(file);
                md5 = md5 ?? Convert.ToHexString(MD5.HashData(_files[name + ".unity3d"]));
            }

            // Options is inserted as raw text, so it must already be valid JSON.
            _manifest.Add("{\"Name\":\"" + name + "\",\"Url\":\"" + name + ".unity3d\",\"Version\":1,\"Md5\":\"" + md5 + "\",\"Resources\":[\"" + string.Join("\",\"", assets) + "\"],\"Options\":" + options + "}");
        }

        public BundleCollection Start(ResourceLoaderType type, float firstRetry = 0.2f)
        {
            var manifest = new StringBuilder("[" + string.Join(",", _manifest) + "]");
            var provider = type == ResourceLoaderType.Cdn
                ? (BundleProvider)new Rambo.Resources.CDN.BundleProvider(Url, manifest, new List<int> { 1, 2 }, new List<float> { firstRetry, 0.1f })
                : new Rambo.Resources.Remote.BundleProvider(Url, manifest);
            var bundles = provider.CreateBundleCollection();
            ResourceStorage.Instance.SetBundleCollection(bundles);
            return bundles;
        }

        public int Count(string bundle)
        {
            // Matching on "name." counts both served paths of a bundle but not a bundle such as
            // "name2".
            return Hits.Count(hit => hit.Path.StartsWith(bundle + "."));
        }

        public void Fail(int count)
        {
            _failures = count;
        }

        public void Release(int count)
        {
            _release.Release(count);
        }

        public static void Frames(Func<bool> until)
        {
            var end = Time.time + 5;
            // Polls about every 5 ms for at most 5 seconds of Time.time; the assert fails the test
            // if the condition never became true.
            while (!until() && Time.time < end)
            {
                UpdateProvider.Instance.Update();
                Thread.Sleep(5);
            }

            Assert.True(until());
        }

        public static void Frames(float seconds)
        {
            var end = Time.time + seconds;
            // Still bounded by the 5-second cap, so waits longer than 5 seconds fail the assert.
            Frames(() => Time.time >= end);
        }

        public static List<UnityEngine.Object> Load(string name, Type type = null)
        {
            var answers = new List<UnityEngine.Object>();
            ResourceStorage.Instance.LoadResource(name, type ?? typeof(UnityEngine.Object), answers.Add);
            return answers;
        }

        // Loads through the frames and returns the one answer.
        public static UnityEngine.Object Answer(string name, Type type = null)
        {
            var answers = Load(name, type);
            // Assert.Single also fails if the callback delivered more than one answer.
            Frames(() => answers.Count > 0);
            return Assert.Single(answers);
        }

        public void Dispose()
        {
            ResourceStorage.Instance.Clear();
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Not awaited, so a response stalled by Hold does not block accepting later
                // requests.
                _ = Task.Run(() => Respond(context));
            }
        }

        private async Task Respond(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.TrimStart('/');
            lock (_hits)
            {
                _hits.Add((path, Time.time));
            }

            byte[] data;
            // Interlocked keeps concurrent requests exact: after Fail(2) the counter goes 2→1 and
            // 1→0 (both 503), then 0→-1 (served).
            var failing = Interlocked.Decrement(ref _failures) >= 0;
            // The failure is consumed before the lookup, so a missing path can still use up a 503.
            if (failing || !_files.TryGetValue(path, out data))
            {
                context.Response.StatusCode = failing ? 503 : 404;
                context.Response.Close();
                return;
            }

            try
            {
                var output = context.Response.OutputStream;
                // The full length is declared up front, so a held client sees an incomplete body
                // rather than a finished one.
                context.Response.ContentLength64 = data.Length;
                // For 9 bytes this writes 4, and the second write sends the remaining 5.
                await output.WriteAsync(data, 0, data.Length / 2);
                await output.FlushAsync();
                if (Hold)
                {
                    // Each held response consumes one count given to Release.
                    await _release.WaitAsync();
                }

                await output.WriteAsync(data, data.Length / 2, data.Length - data.Length / 2);
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
            }
        }
    }
}
