/*
 * End-to-end tests of ResourceStorage with both loader kinds, run by frames against TestCdn. Its
 * Count and Hits record fetches, and Hold and Release let a test keep transfers part-way and then
 * free a given number. They check caching and that bundles without KeepLoaded are released and
 * fetched again. They also cover progress reports, sprite atlases caching all their sprites, and
 * Unload and Clear dropping downloads, caches and waiting requests. The last test checks that the
 * adaptive queue moves its limit.
 */
namespace Elravan.Tests
{
    using System.Collections.Generic;

    using Network;
    using Network.WebRequestBridge;
    using Rambo.Resources;
    using Rambo.Resources.CDN;
    using Resources;
    using UnityEngine;
    using Xunit;

    public class LoadingTests
    {
        /// <summary>
        /// Options for bundles that stay loaded after a resource is taken from them.
        /// </summary>
        private const string KeepLoaded = "{\"KeepLoaded\":true}";

        [Theory]
        [InlineData(ResourceLoaderType.Cdn)]
        [InlineData(ResourceLoaderType.Remote)]
        public void LoadsResourceThenAnswersFromCacheAndReleasesUnlessKeepLoaded(ResourceLoaderType type)
        {
            using var cdn = new TestCdn();
            cdn.Add("models", "null", new[] { "hero", "dragon" });
            cdn.Add("props", KeepLoaded, new[] { "tree", "rock" });
            cdn.Start(type);

            Assert.Equal("hero", Assert.IsType<Sprite>(TestCdn.Answer("hero", typeof(Sprite))).name);
            Assert.Single(TestCdn.Load("hero"));
            TestCdn.Answer("dragon");
            // Two fetches of models: without KeepLoaded the bundle was released after hero, so
            // dragon needed a new download.
            Assert.Equal(2, cdn.Count("models"));
            TestCdn.Answer("tree");
            Assert.Equal("rock", Assert.Single(TestCdn.Load("rock")).name);
            // props stays loaded, so rock comes from the kept bundle and props is fetched only
            // once.
            Assert.Equal(1, cdn.Count("props"));
        }

        [Fact]
        public void UnknownNameGetsNullAtOnce()
        {
            using var cdn = new TestCdn();
            cdn.Add("models", "null", new[] { "hero" });
            cdn.Start(ResourceLoaderType.Cdn);

            // No bundle lists the name, so ResourceStorage answers null at once and no request
            // reaches the server.
            Assert.Null(Assert.Single(TestCdn.Load("nothing")));
            TestCdn.Frames(0.2f);
            Assert.Empty(cdn.Hits);
        }

        [Theory]
        [InlineData(ResourceLoaderType.Cdn)]
        [InlineData(ResourceLoaderType.Remote)]
        public void LoadsBundleAloneReportingProgress(ResourceLoaderType type)
        {
            using var cdn = new TestCdn();
            cdn.Hold = true;
            cdn.Add("models", "null", new[] { "hero", "dragon" });
            cdn.Start(type);
            var loaded = new List<string>();
            var progress = new List<float>();

            ResourceStorage.Instance.LoadBundle("models", loaded.Add, (name, value) => progress.Add(value));
            // The server holds it after 9 of its 19 bytes.
            TestCdn.Frames(() => progress.Contains(9f / 19));
            // A second request mid-download is answered once the bundle arrives.
            ResourceStorage.Instance.LoadBundle("models", loaded.Add, null);
            TestCdn.Frames(0.1f);
            Assert.Empty(loaded);
            cdn.Release(1);
            TestCdn.Frames(() => loaded.Count == 1);
            // In the stub request each value is bytes received over Content-Length, so every
            // report must lie within 0 to 1.
            Assert.All(progress, value => Assert.InRange(value, 0, 1));
        }

        [Theory]
        [InlineData(ResourceLoaderType.Cdn)]
        [InlineData(ResourceLoaderType.Remote)]
        public void SpriteAtlasCachesEverySpriteAndReleasesBundle(ResourceLoaderType type)
        {
            using var cdn = new TestCdn();
            cdn.Add("icons", "{\"SpriteAtlas\":true}", new[] { "sword", "shield" });
            cdn.Start(type);

            // One sprite request loads the atlas; shield is then answered from the cache, as the
            // single fetch shows.
            TestCdn.Answer("sword");
            Assert.Equal("shield", Assert.IsType<Sprite>(Assert.Single(TestCdn.Load("shield"))).name);
            Assert.Equal(1, cdn.Count("icons"));
            var loaded = new List<string>();
            // Loading the atlas bundle itself needs a second fetch, so the bundle was released
            // once its sprites were cached.
            ResourceStorage.Instance.LoadBundle("icons", loaded.Add, null);
            TestCdn.Frames(() => loaded.Count == 1);
            Assert.Equal(2, cdn.Count("icons"));
        }

        [Theory]
        [InlineData(ResourceLoaderType.Cdn)]
        [InlineData(ResourceLoaderType.Remote)]
        public void UnloadDropsDownloadOrReleasesBundle(ResourceLoaderType type)
        {
            using var cdn = new TestCdn();
            cdn.Hold = true;
            cdn.Add("models", "null", new[] { "hero" });
            cdn.Add("props", KeepLoaded, new[] { "tree", "rock" });
            cdn.Start(type);
            var loaded = new List<string>();

            // The CDN queue runs one download at first: props starts once models leaves it.
            ResourceStorage.Instance.LoadBundle("models", loaded.Add, null);
            ResourceStorage.Instance.LoadBundle("props", loaded.Add, null);
            TestCdn.Frames(() => cdn.Count("models") == 1);
            // Unloading models mid-download drops it; the later assert shows its loaded callback
            // never fires.
            ResourceStorage.Instance.UnloadBundle("models", false);
            TestCdn.Frames(() => cdn.Count("props") == 1);
            cdn.Hold = false;
            cdn.Release(2);
            TestCdn.Frames(() => loaded.Count == 1);
            TestCdn.Frames(0.3f);
            Assert.Equal(new[] { "props" }, loaded);

            // Unload with false keeps the KeepLoaded bundle, so tree is still answered; Unload
            // with true then makes rock need a second fetch.
            ResourceStorage.Instance.UnloadBundle("props", false);
            Assert.Single(TestCdn.Load("tree"));
            ResourceStorage.Instance.UnloadBundle("props", true);
            TestCdn.Answer("rock");
            Assert.Equal(2, cdn.Count("props"));

            // A waiting request starts a new download, which the dropped one does not fail.
            cdn.Hold = true;
            var hero = TestCdn.Load("hero");
            TestCdn.Frames(() => cdn.Count("models") == 2);
            ResourceStorage.Instance.UnloadBundle("models", false);
            cdn.Hold = false;
            cdn.Release(1);
            TestCdn.Frames(() => hero.Count == 1);
            Assert.Equal("hero", hero[0].name);
        }

        [Theory]
        [InlineData(ResourceLoaderType.Cdn)]
        [InlineData(ResourceLoaderType.Remote)]
        public void ClearDropsCacheRequestsAndDownload(ResourceLoaderType type)
        {
            using var cdn = new TestCdn();
            cdn.Add("models", "null", new[] { "hero" });
            cdn.Add("props", KeepLoaded, new[] { "tree" });
            cdn.Start(type);
            TestCdn.Answer("tree");
            cdn.Hold = true;
            var hero = TestCdn.Load("hero");
            TestCdn.Frames(() => cdn.Count("models") == 1);

            // Clear empties the cache and the waiting requests, so hero never gets an answer and
            // tree is no longer answered from the cache.
            ResourceStorage.Instance.Clear();
            cdn.Hold = false;
            cdn.Release(1);
            TestCdn.Frames(0.3f);
            Assert.Empty(hero);
            Assert.Empty(TestCdn.Load("tree"));
        }

        [Fact]
        public void AdaptiveQueueRaisesLimitOnSuccessesAndDropsItAfterError()
        {
            using var cdn = new TestCdn();
            cdn.Hold = true;
            cdn.Add("ok", "null", new[] { "a" });
            // Limit steps 2, 4 and 8; the test expects the queue to start at 2.
            var queue = new AdaptiveTaskQueue(new List<int> { 2, 4, 8 });
            for (var index = 0; index < 10; index++)
            {
                var request = WebRequestFactory.Instance.CreateBundleRequest(cdn.Url + (index == 6 ? "missing" : "ok") + ".unity3d");
                queue.Add(new LoadBundleTask(new BundleLoader("task " + index), request, 0));
            }

            queue.Start();
            // Traced hits: a limit of 2 starts tasks 0 and 1; their two successes raise it to 4,
            // so tasks 2 to 5 start, giving 6 hits.
            Requests(cdn, 2);
            cdn.Release(2);
            Requests(cdn, 6);
            // The next success starts the task that fails, and the limit falls back to 2.
            cdn.Release(1);
            Requests(cdn, 7);
            // After the error the limit is 2 while tasks 3, 4 and 5 still run; freeing two of them
            // leaves one running, so only task 7 starts, giving 8 hits.
            cdn.Release(2);
            Requests(cdn, 8);
            cdn.Hold = false;
            cdn.Release(10);
        }

        /// <summary>
        /// Waits until at least count hits arrive, then 0.2 s more so an extra start would show,
        /// and asserts the exact count.
        /// </summary>
        private static void Requests(TestCdn cdn, int count)
        {
            TestCdn.Frames(() => cdn.Hits.Count >= count);
            TestCdn.Frames(0.2f);
            Assert.Equal(count, cdn.Hits.Count);
        }
    }
}
