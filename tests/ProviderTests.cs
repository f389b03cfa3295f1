/*
 * Checks how both providers build urls from one manifest and that the CDN provider rejects an
 * empty thread list. The CDN provider puts the version before the .unity3d extension, while the
 * Remote one joins base and relative url unchanged.
 */
namespace Elravan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using Xunit;

    public class ProviderTests
    {
        private const string Manifest = "[{\"Name\":\"b\",\"Url\":\"a/b.unity3d\",\"Version\":7,\"Resources\":[\"x\"]},"
            + "{\"Name\":\"c\",\"Url\":\"c.unity3d\",\"Version\":2,\"Resources\":[\"y\"],\"Options\":{\"KeepLoaded\":true}}]";

        [Fact]
        public void ProvidersTurnManifestIntoCollection()
        {
            var cdn = new Rambo.Resources.CDN.BundleProvider("http://h/", new StringBuilder(Manifest), new List<int> { 1 }, new List<float>()).CreateBundleCollection();
            var remote = new Rambo.Resources.Remote.BundleProvider("http://h/", new StringBuilder(Manifest)).CreateBundleCollection();

            // For b, version 7 turns a/b.unity3d into a/b.7.unity3d after the base; for c, version
            // 2 gives c.2.unity3d.
            Assert.Equal("http://h/a/b.7.unity3d", cdn.FindByName("b").Url);
            Assert.Equal("http://h/c.2.unity3d", cdn.FindByResource("y").Url);
            Assert.Equal("http://h/a/b.unity3d", remote.FindByName("b").Url);
            Assert.Equal("http://h/c.unity3d", remote.FindByResource("y").Url);
        }

        [Fact]
        public void CdnProviderRefusesEmptyThreadList()
        {
            Assert.Throws<ArgumentException>(() => new Rambo.Resources.CDN.BundleProvider("http://h/", new StringBuilder("[]"), new List<int>(), new List<float>()));
        }
    }
}
