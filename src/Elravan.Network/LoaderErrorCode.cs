namespace Elravan.Network
{
    public enum LoaderErrorCode
    {
        None,

        // The transfer failed (no connection, an HTTP error status); a retry may mend it.
        Transfer,

        // The data is wrong (not a bundle, md5 mismatch); no retry can mend it.
        Fatal
    }
}
