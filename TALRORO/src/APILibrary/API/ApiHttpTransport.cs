/*
 * Names the two HTTP transports an API call can use.
 */
namespace TALRORO.APILibrary.API
{
    public enum ApiHttpTransport
    {
        ModernHttpClient = 0,
        LegacyHttpWebRequest = 1
    }
}
