/*
 * Keeps bundles in the order added; both lookups return the first match or null, so a resource
 * listed by two bundles is found in the earlier one.
 */
namespace Elravan.Resources
{
    using System.Collections.Generic;

    public class BundleCollection
    {
        private readonly List<Bundle> _bundles = new List<Bundle>();

        public IEnumerable<Bundle> Bundles
        {
            get { return _bundles; }
        }

        public void Add(Bundle bundle)
        {
            _bundles.Add(bundle);
        }

        public Bundle FindByName(string name)
        {
            return _bundles.Find(bundle => bundle.Name == name);
        }

        public Bundle FindByResource(string resourceName)
        {
            return _bundles.Find(bundle => bundle.Resources.Contains(resourceName));
        }
    }
}
