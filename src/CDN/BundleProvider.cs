/*
 * Builds the CDN bundle collection from a JSON manifest. One AdaptiveTaskQueue is shared by all
 * bundles of a collection, so the concurrency limit covers their downloads together. Every bundle
 * gets the same base path and retry delays.
 */
namespace Elravan.Rambo.Resources.CDN
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using JsonFx.Json;

    public class BundleProvider : Elravan.Resources.BundleProvider
    {
        private List<int> _adaptiveThreadList;
        private List<float> _reloadTimeList;

        public BundleProvider(string remotePath, StringBuilder manifest, List<int> adaptiveThreadList, List<float> reloads) : base(remotePath, manifest)
        {
            // AdaptiveTaskQueue reads the first entry of this list, so an empty list is refused
            // here.
            if (adaptiveThreadList == null || adaptiveThreadList.Count == 0)
            {
                throw new ArgumentException("adaptive list is null or empty");
            }

            _adaptiveThreadList = adaptiveThreadList;
            _reloadTimeList = reloads;
        }

        public override Elravan.Resources.BundleCollection CreateBundleCollection()
        {
		    // A new queue is made for each collection, so each collection adapts its limit
		    // independently.
		    var taskQueue = new AdaptiveTaskQueue(_adaptiveThreadList);
            var newBundleCollection = new Elravan.Resources.BundleCollection();

		    var bundlesArray = JsonReader.Deserialize<Bundle[]>(_content.ToString());
		    foreach (var bundle in bundlesArray)
		    {
                bundle.Init(_path, taskQueue, _reloadTimeList);
                newBundleCollection.Add(bundle);
		    }

		    return newBundleCollection;
        }
    }
}
