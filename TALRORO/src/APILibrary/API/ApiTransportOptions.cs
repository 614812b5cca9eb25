/*
 * Reports a fixed HTTP transport, ModernHttpClient, alongside an environment variable name
 * constant.
 */
namespace TALRORO.APILibrary.API
{
    public static class ApiTransportOptions
    {
        public const string TransportEnvironmentVariable = "TALRORO_API_TRANSPORT";

        public static ApiHttpTransport Transport => ApiHttpTransport.ModernHttpClient;
    }
}
