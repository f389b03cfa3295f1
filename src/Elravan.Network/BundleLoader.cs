/*
 * Turns a finished request's bytes into an AssetBundle and reports failure when they do not form
 * one.
 */
namespace Elravan.Network
{
    using UnityEngine;

    public class BundleLoader : RequestLoader
    {
        public BundleLoader(string name) : base(name)
        {
        }

        public AssetBundle AssetBundle { get; private set; }

        protected override bool ReadData()
        {
            AssetBundle = AssetBundle.LoadFromMemory(WebRequest.Data);
            return AssetBundle != null;
        }
    }
}
