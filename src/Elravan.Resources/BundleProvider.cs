/*
 * Base for objects that turn manifest text into a BundleCollection, keeping the base path and the
 * text for subclasses.
 */
namespace Elravan.Resources
{
    using System.Text;

    public abstract class BundleProvider
    {
        protected readonly string _path;
        protected readonly StringBuilder _content;

        protected BundleProvider(string remotePath, StringBuilder content)
        {
            _path = remotePath;
            _content = content;
        }

        public abstract BundleCollection CreateBundleCollection();
    }
}
