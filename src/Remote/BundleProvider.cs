/*
 * Builds the remote bundle collection from a JSON manifest, prefixing each bundle's Url with the
 * remote path.
 */
namespace Elravan.Rambo.Resources.Remote
{
    using System.Text;
	using JsonFx.Json;

    public class BundleProvider : Elravan.Resources.BundleProvider
    {
        public BundleProvider(string remotePath, StringBuilder content) : base(remotePath, content)
        {
        }

        public override Elravan.Resources.BundleCollection CreateBundleCollection()
        {
            var newBundleCollection = new Elravan.Resources.BundleCollection();

		    // Each manifest entry becomes a Remote Bundle, whose Url is then made absolute by
		    // Init.
		    var bundlesArray = JsonReader.Deserialize<Bundle[]>(_content.ToString());
		    foreach (var bundle in bundlesArray)
		    {
                bundle.Init(_path);
                newBundleCollection.Add(bundle);
		    }

		    return newBundleCollection;
        }
    }
}
