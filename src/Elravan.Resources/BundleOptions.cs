/*
 * Per-bundle flags that a manifest entry gives in its Options object.
 */
namespace Elravan.Resources
{
    public class BundleOptions
    {
        public bool KeepLoaded { get; set; }

        public bool SpriteAtlas { get; set; }
    }
}
