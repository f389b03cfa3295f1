/*
 * Tests failure handling against TestCdn, whose Hits record requests. A CDN transfer error is
 * retried after a delay, and bad data or an MD5 mismatch fails without a retry. A final failure
 * clears the bundle and raises BundleFailed. After a Remote failure, later requests get null with
 * no new download.
 */
namespace Elravan.Tests
{
    using System.Collections.Generic;

    using Network;
    using Rambo.Resources;
    using Resources;
    using Xunit;

    public class FailureTests
    {
        [Fact]
        public void CdnRetriesFailedTransferAfterDelay()
        {
            using var cdn = new TestCdn();
            cdn.Add("models", "null", new[] { "hero" });
            // Only the first request fails; the gap between the two hits must lie in 0.45 to 1.5
            // seconds, around the 0.5 passed to Start.
            cdn.Fail(1);
            cdn.Start(ResourceLoaderType.Cdn, 0.5f);

            Assert.Equal("hero", TestCdn.Answer("hero").name);
            var hits = cdn.Hits;
            Assert.Equal(2, hits.Count);
            Assert.InRange(hits[1].Time - hits[0].Time, 0.45f, 1.5f);
        }

        [Fact]
        public void FatalErrorsAreNotRetried()
        {
            using var cdn = new TestCdn();
            cdn.Add("notes", "null", new[] { "memo" }, "not a bundle");
            cdn.Add("stale", "null", new[] { "crate" }, md5: "00000000000000000000000000000000");
            var bundles = cdn.Start(ResourceLoaderType.Cdn);

            Assert.Null(TestCdn.Answer("memo"));
            Assert.Null(TestCdn.Answer("crate"));
            TestCdn.Frames(0.5f);
            // Two hits after half a second of further frames means each bundle was fetched once,
            // so neither fatal error was retried.
            Assert.Equal(2, cdn.Hits.Count);
            Assert.Equal((int)LoaderErrorCode.Fatal, bundles.FindByName("stale").ErrorCode);
        }

        [Fact]
        public void FinalFailureClearsBundleAndNextRoundGetsAllAttempts()
        {
            using var cdn = new TestCdn();
            cdn.Add("missing", "null", new[] { "ghost" }, null);
            cdn.Start(ResourceLoaderType.Cdn);
            var failed = new List<string>();
            ResourceStorage.Instance.BundleFailed += bundle => failed.Add(bundle.Name + " " + bundle.ErrorCode);

            Assert.Null(TestCdn.Answer("ghost"));
            Assert.Equal(new[] { "missing " + (int)LoaderErrorCode.Transfer }, failed);
            TestCdn.Frames(0.5f);
            // One Answer gives three fetches before the final failure; after that Clear, a new
            // request starts a full round of three again, reaching six.
            Assert.Equal(3, cdn.Count("missing"));
            TestCdn.Answer("ghost");
            Assert.Equal(6, cdn.Count("missing"));
        }

        [Fact]
        public void RemoteFailureCachesNull()
        {
            using var cdn = new TestCdn();
            cdn.Add("missing", "null", new[] { "ghost" }, null);
            cdn.Start(ResourceLoaderType.Remote);

            Assert.Null(TestCdn.Answer("ghost"));
            // The second Load also gets null, and the single hit shows it caused no download.
            Assert.Null(Assert.Single(TestCdn.Load("ghost")));
            TestCdn.Frames(0.2f);
            Assert.Single(cdn.Hits);
        }
    }
}
