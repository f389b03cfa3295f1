namespace Elravan.Network.WebRequestBridge
{
    public class WebRequestFactory
    {
        public static WebRequestFactory Instance { get; } = new WebRequestFactory();

        public WebRequestBase CreateBundleRequest(string url)
        {
            return new WebRequestBase(url, null);
        }

        /// <summary>
        /// The version is already part of the url; the downloaded bytes must match md5.
        /// </summary>
        public WebRequestBase CreateBundleRequest(string url, int version, string md5)
        {
            return new WebRequestBase(url, md5);
        }
    }
}
