/*
 * Fetches discovery documents from the store service and keeps their values in local settings,
 * where the rest of the store reads them. DiscoveryCache does the work for both mobile-operator
 * and OEM discovery. It GETs the endpoint and stores each top-level JSON value under "cache.key",
 * plus a timestamp under "cache.Time" that keeps the cache fresh for one day. The controllers only
 * choose the cache name and endpoint and decide when to refresh. MODiscoveryCacheProxy,
 * ServicesConfiguration and StoreConfiguration read the stored strings on each access, so they see
 * a refresh at once, and they get null for a value never fetched.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Marketplace.Server.Contracts;
using Windows.Storage;
using Windows.System.Profile;
using WinStore.Helpers;
using WinStore.Instrumentation;
using WinStore.MODiscovery;
using WinStore.Network;
using WinStore.OemDiscovery;

namespace WinStore.MODiscovery
{
    /// <summary>
    /// A discovery document's values, cached with the time in local settings as "Cache.Name".
    /// </summary>
    internal static class DiscoveryCache
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);

        internal static bool IsFresh(string cache)
        {
            // Fresh only if a timestamp exists and is less than a day old: stored 23 hours ago is
            // fresh, 25 hours ago is not, and no timestamp counts as stale.
            return ApplicationData.Current.LocalSettings.Values[cache + ".Time"] is DateTimeOffset time && DateTimeOffset.UtcNow - time < MaxAge;
        }

        internal static string Read(string cache, string name)
        {
            return ApplicationData.Current.LocalSettings.Values[cache + "." + name] as string;
        }

        /// <summary>
        /// GETs the document and caches its values; a failure throws.
        /// </summary>
        internal static async Task RefreshAsync(string cache, Nexus.Endpoint endpoint)
        {
            string url = await Nexus.CompleteUrlFromEndpoint(endpoint);
            HttpResponse response = await HttpRequest.GetUrlAsync(url, cache);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // Any status other than 200 throws before anything is written, so the earlier
                // values and timestamp stay as they were.
                throw Log.LogExceptionThrow(new HttpRequestException(string.Format("{0} failed: {1}", cache, response.StatusCode)));
            }

            var values = ApplicationData.Current.LocalSettings.Values;
            var document = await JsonHelper.DeserializeObjectAsync<Dictionary<string, object>>(response.Body);
            foreach (var pair in document)
            {
                // Each value is stored as its ToString text, and a JSON null stays null; keys that
                // an earlier document had but this one lacks are left in place.
                values[cache + "." + pair.Key] = pair.Value?.ToString();
            }

            // The timestamp is written last, so a failure while storing the values leaves the
            // cache stale and due for another refresh.
            values[cache + ".Time"] = DateTimeOffset.UtcNow;
            Log.LogInformation("{0}: cached {1} values", cache, document.Count);
        }
    }

    public static class MODiscoveryController
    {
        internal const string Cache = "MODiscovery";

        /// <summary>
        /// Refreshes the mobile-operator discovery when forced, or when its cache is missing or stale.
        /// </summary>
        public static async Task EnsureFreshnessAsync(bool force = false)
        {
            if (force || !DiscoveryCache.IsFresh(Cache))
            {
                await DiscoveryCache.RefreshAsync(Cache, Nexus.Endpoint.MODiscoveryEndpoint);
            }
        }
    }
}

namespace WinStore.OemDiscovery
{
    public static class OemDiscoveryController
    {
        internal const string Cache = "OemDiscovery";

        public static Task RunAsync()
        {
            // Refreshes unconditionally; EnsureFreshnessAsync below is the path that checks
            // freshness first.
            return DiscoveryCache.RefreshAsync(Cache, Nexus.Endpoint.OemDiscoveryEndpoint);
        }

        public static async Task EnsureFreshnessAsync()
        {
            if (!DiscoveryCache.IsFresh(Cache))
            {
                await RunAsync();
            }
        }
    }
}

namespace Microsoft.Marketplace.Server.Contracts
{
    public enum StoreID
    {
        Service
    }
}

namespace WinStore.ViewModel.Service
{
    public static class MODiscoveryCacheProxy
    {
        /// <summary>
        /// A delegate that reads the store's service id from the cached discovery when it is called.
        /// </summary>
        public static Func<string> GetStoreServiceIdDelegateByCache(StoreID storeId)
        {
            // storeId + "Id" uses the enum's name, so StoreID.Service reads
            // "MODiscovery.ServiceId"; the key is read each time the delegate runs, not when it is
            // made.
            return () => DiscoveryCache.Read(MODiscoveryController.Cache, storeId + "Id");
        }
    }
}

namespace WinStore.ViewModel.MODiscovery
{
    public sealed class ServicesConfiguration
    {
        private readonly Func<string> getStoreServiceId;

        public ServicesConfiguration(Func<string> getStoreServiceId)
        {
            this.getStoreServiceId = getStoreServiceId;
        }

        /// <summary>
        /// Calls the delegate on each read, so the value follows the cache.
        /// </summary>
        public string StoreServiceId => getStoreServiceId();
    }
}

namespace WinStore.Services
{
    public static class StoreServices
    {
        public static WinStore.ViewModel.MODiscovery.ServicesConfiguration ServicesConfiguration { get; set; }
    }
}

namespace WinStore.Core.Configuration
{
    /// <summary>
    /// The store's configuration, read from the discovery caches and the device on each use.
    /// </summary>
    public static class StoreConfiguration
    {
        /// <summary>
        /// Each property uses its own name as the key, so Moid reads "MODiscovery.Moid" and Oemid
        /// reads "OemDiscovery.Oemid".
        /// </summary>
        public static string Moid => DiscoveryCache.Read(MODiscoveryController.Cache, nameof(Moid));
        public static string UpdateDownloadLimit => DiscoveryCache.Read(MODiscoveryController.Cache, nameof(UpdateDownloadLimit));
        public static string AppDownloadLimit => DiscoveryCache.Read(MODiscoveryController.Cache, nameof(AppDownloadLimit));
        public static string Oemid => DiscoveryCache.Read(OemDiscoveryController.Cache, nameof(Oemid));
        public static string Scmid => DiscoveryCache.Read(OemDiscoveryController.Cache, nameof(Scmid));
        public static string Hardware => DiscoveryCache.Read(OemDiscoveryController.Cache, nameof(Hardware));
        public static string DeviceFamily => AnalyticsInfo.VersionInfo.DeviceFamily;
        public static string DeviceFamilyVersion => AnalyticsInfo.VersionInfo.DeviceFamilyVersion;
        /// <summary>
        /// The enum name of the process architecture, such as X64 or Arm64.
        /// </summary>
        public static string Architecture => RuntimeInformation.ProcessArchitecture.ToString();
    }
}
