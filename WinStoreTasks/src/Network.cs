/*
 * HTTP plumbing for the store tasks. Nexus joins the base address stored in local settings with an
 * endpoint's enum name to make a URL. HttpRequest GETs that URL through one shared HttpClient and
 * returns the status and the body as text without throwing on error statuses. JsonHelper parses
 * the body with Json.NET on a thread-pool thread.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Storage;
using WinStore.Instrumentation;

namespace WinStore.Network
{
    /// <summary>
    /// The store web service's endpoints; its base address is a local setting.
    /// </summary>
    public static class Nexus
    {
        private const string BaseAddressSettingName = "StoreServiceBaseAddress";

        public enum Endpoint
        {
            MODiscoveryEndpoint,
            OemDiscoveryEndpoint,
            OperatorBillingEndpoint,
            LiveTileEndpoint,
            DealsEndpoint,
            StoreFeaturesEndpoint,
            ProductKeyLicenseEndpoint,
        }

        public static Task<string> CompleteUrlFromEndpoint(Endpoint endpoint)
        {
            string baseAddress = ApplicationData.Current.LocalSettings.Values[BaseAddressSettingName] as string;
            if (string.IsNullOrEmpty(baseAddress))
            {
                // The method is not async, so this throws on the call itself rather than through
                // the returned task.
                throw Log.LogExceptionThrow(new InvalidOperationException("The store service's base address is not set: " + BaseAddressSettingName));
            }

            // Relative resolution: a base path ending in "/api/" gives "/api/DealsEndpoint", but
            // one ending in "/api" gives "/DealsEndpoint", because a last segment without a
            // trailing slash is replaced.
            return Task.FromResult(new Uri(new Uri(baseAddress), endpoint.ToString()).ToString());
        }
    }

    public sealed class HttpResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public string Body { get; set; }
    }

    public static class HttpRequest
    {
        /// <summary>
        /// One client, shared by all requests.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// GETs the URL; a network failure throws.
        /// </summary>
        public static async Task<HttpResponse> GetUrlAsync(string url, string tag)
        {
            Log.LogInformation("{0}: GET {1}", tag, url);
            using (HttpResponseMessage response = await Client.GetAsync(url))
            {
                // Error statuses are returned, not thrown, so callers must check StatusCode; the
                // body is read before the response is disposed.
                return new HttpResponse { StatusCode = response.StatusCode, Body = await response.Content.ReadAsStringAsync() };
            }
        }
    }
}

namespace WinStore.Helpers
{
    public static class JsonHelper
    {
        public static Task<T> DeserializeObjectAsync<T>(string json)
        {
            // A malformed body faults the returned task rather than throwing at the call.
            return Task.Run(() => JsonConvert.DeserializeObject<T>(json));
        }
    }
}
