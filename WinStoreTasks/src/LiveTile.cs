/*
 * Builds the store's live tile and runs several single-step background chores. LiveTileUpdate
 * turns each LiveTileTemplate into one tile XML with medium, wide and large bindings, and queues
 * the notifications on the application's tile after clearing it. DealLiveTile fetches deals from
 * the store service and maps the first ten of them to templates. DemoModeHelper, ProductKeyHelper
 * and StoreAppManager each make one setting change or one service call. Service calls get their
 * URL from Nexus and make the GET through HttpRequest, and the caller's tag goes into each log
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Marketplace.Storefront.Contracts.V2;
using Windows.ApplicationModel.Background;
using Windows.Data.Xml.Dom;
using Windows.Storage;
using Windows.System.Profile;
using Windows.UI.Notifications;
using WinStore.Helpers;
using WinStore.Instrumentation;
using WinStore.LiveTile;
using WinStore.Network;

namespace WinStore.LiveTile
{
    /// <summary>
    /// The member's name is written as the medium binding's template attribute, so renaming a
    /// member changes the XML that is sent.
    /// </summary>
    public enum TileTemplateType
    {
        TileSquareImage,
        TileSquare150x150Text02
    }

    /// <summary>
    /// One tile notification's fields; the texts are CDATA sections.
    /// </summary>
    public sealed class LiveTileTemplate
    {
        public TileTemplateType TileType { get; set; }
        public string MediumBackgroundImage { get; set; }
        public string MediumTitle { get; set; }
        public string MediumSubText { get; set; }
        public string WideBackgroundImage { get; set; }
        public string WideIcon { get; set; }
        public string WideTitle { get; set; }
        public string WideSubText { get; set; }
        public string LargeBackgroundImage { get; set; }
        public string LargeIcon { get; set; }
        public string LargeTitle { get; set; }
        public string LargeSubText { get; set; }
        public string LargeDescription { get; set; }
        /// <summary>
        /// Set as the notification's expiry and treated as UTC, whatever its Kind.
        /// </summary>
        public DateTime ExpiryUtc { get; set; }
        public string ProductId { get; set; }
    }

    public static class LiveTileUpdate
    {
        /// <summary>
        /// {0} is the medium binding's template, and {1} to {12} fill the image and text slots of
        /// the three bindings. Texts are inserted raw, so text holding &lt; or &amp; makes LoadXml
        /// throw unless it is wrapped in CDATA.
        /// </summary>
        private const string TileXml = "<tile><visual>"
            + "<binding template=\"{0}\"><image placement=\"background\" src=\"{1}\"/><text>{2}</text><text>{3}</text></binding>"
            + "<binding template=\"TileWide\"><image placement=\"background\" src=\"{4}\"/><image placement=\"appLogoOverride\" src=\"{5}\"/><text>{6}</text><text>{7}</text></binding>"
            + "<binding template=\"TileLarge\"><image placement=\"background\" src=\"{8}\"/><image placement=\"appLogoOverride\" src=\"{9}\"/><text>{10}</text><text>{11}</text><text>{12}</text></binding>"
            + "</visual></tile>";

        /// <summary>
        /// Replaces the tile's notifications by one per template; null leaves the tile as it is.
        /// </summary>
        public static Task UpdateTileAsync(IEnumerable<LiveTileTemplate> templates)
        {
            // An empty list, unlike null, still clears the tile and leaves it with no
            // notifications.
            if (templates == null)
            {
                Log.LogInformation("LiveTile: no templates, the tile stays as it is");
                return Task.CompletedTask;
            }

            TileUpdater updater = TileUpdateManager.CreateTileUpdaterForApplication();
            updater.Clear();
            foreach (LiveTileTemplate template in templates)
            {
                var content = new XmlDocument();
                // SecurityElement.Escape returns null for null, which string.Format writes as
                // empty, so a missing image gives src="".
                content.LoadXml(string.Format(TileXml, template.TileType,
                    SecurityElement.Escape(template.MediumBackgroundImage), template.MediumTitle, template.MediumSubText,
                    SecurityElement.Escape(template.WideBackgroundImage), SecurityElement.Escape(template.WideIcon), template.WideTitle, template.WideSubText,
                    SecurityElement.Escape(template.LargeBackgroundImage), SecurityElement.Escape(template.LargeIcon), template.LargeTitle, template.LargeSubText, template.LargeDescription));
                // SpecifyKind relabels the time without converting it, so a local time passed in
                // would be read as UTC.
                updater.Update(new TileNotification(content)
                {
                    ExpirationTime = new DateTimeOffset(DateTime.SpecifyKind(template.ExpiryUtc, DateTimeKind.Utc)),
                    Tag = template.ProductId
                });
            }

            return Task.CompletedTask;
        }
    }
}

namespace WinStore.ViewModel
{
    public static class DealLiveTile
    {
        private const string AppVersionSettingName = "DealLiveTileAppVersion";
        /// <summary>
        /// Take leaves fewer than ten when the service returns fewer.
        /// </summary>
        private const int NumberOfDeals = 10;

        /// <summary>
        /// Puts the first ten deals on the tile; after an upgrade the tile is cleared first, to
        /// clean up what an earlier version's campaign left there.
        /// </summary>
        public static async Task LoadTileData(string tag, IBackgroundTaskInstance taskInstance)
        {
            var values = ApplicationData.Current.LocalSettings.Values;
            // The first run ever also counts as an upgrade, because no version is stored yet, so
            // the tile is cleared then too.
            string appVersion = typeof(DealLiveTile).Assembly.GetName().Version.ToString();
            if (values[AppVersionSettingName] as string != appVersion)
            {
                Log.LogInformation("{0}: upgraded to {1}, tile cleared", tag, appVersion);
                TileUpdateManager.CreateTileUpdaterForApplication().Clear();
                // The version is stored right away, so the clear happens once per version even
                // when the fetch below fails.
                values[AppVersionSettingName] = appVersion;
            }

            HttpResponse response = await HttpRequest.GetUrlAsync(await Nexus.CompleteUrlFromEndpoint(Nexus.Endpoint.DealsEndpoint), tag);
            // On a failed fetch the tile keeps whatever it holds now.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.LogWarning("{0}: no deals: {1}", tag, response.StatusCode);
                return;
            }

            var deals = await JsonHelper.DeserializeObjectAsync<List<ProductSpotlight>>(response.Body);
            // Each deal fills only the medium and wide texts; images and the large fields stay
            // null, so those slots come out empty.
            await LiveTileUpdate.UpdateTileAsync(deals.Take(NumberOfDeals).Select(deal => new LiveTileTemplate
            {
                TileType = TileTemplateType.TileSquare150x150Text02,
                MediumTitle = "<![CDATA[" + deal.Title + "]]>",
                MediumSubText = "<![CDATA[" + deal.DisplayPrice + "]]>",
                WideTitle = "<![CDATA[" + deal.Title + "]]>",
                WideSubText = "<![CDATA[" + deal.DisplayPrice + "]]>",
                ExpiryUtc = DateTime.UtcNow.AddDays(1),
                ProductId = deal.ProductId
            }).ToList());
        }
    }
}

namespace Microsoft.Marketplace.Storefront.StoreCommon.Utilities
{
    public static class DemoModeHelper
    {
        private const string ReturningUserSettingName = "IsReturningUserOnNextLaunch";

        /// <summary>
        /// In retail demo mode marks the next launch as a returning user's and returns 1; else clears that mark and returns 0.
        /// </summary>
        public static Task<int> UpdateTransientFlagForReturningUserWhenTileUpdate(string tag, IBackgroundTaskInstance taskInstance)
        {
            var values = ApplicationData.Current.LocalSettings.Values;
            if (RetailInfo.IsDemoModeEnabled)
            {
                values[ReturningUserSettingName] = true;
                Log.LogInformation("{0}: demo mode, next launch is a returning user's", tag);
                // The 1 or 0 result tells the caller which branch ran.
                return Task.FromResult(1);
            }

            // Outside demo mode the flag is removed, so it never carries into a later launch.
            values.Remove(ReturningUserSettingName);
            return Task.FromResult(0);
        }
    }

    public static class ProductKeyHelper
    {
        /// <summary>
        /// Asks the licence service to sync the product-key apps; a refusal is logged.
        /// </summary>
        public static async Task SyncProductKeyAppAsync(string tag, IBackgroundTaskInstance taskInstance)
        {
            // Only the status is checked; the response body is not read.
            HttpResponse response = await HttpRequest.GetUrlAsync(await Nexus.CompleteUrlFromEndpoint(Nexus.Endpoint.ProductKeyLicenseEndpoint), tag);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.LogWarning("{0}: product key sync refused: {1}", tag, response.StatusCode);
                return;
            }

            Log.LogInformation("{0}: product key apps synced", tag);
        }
    }
}

namespace WinStore.Core
{
    public sealed class StoreAppManager
    {
        private const string IAPEnabledSettingName = "StoreAppIAPEnabled";

        public static StoreAppManager Instance { get; } = new StoreAppManager();

        /// <summary>
        /// Reads the store's feature document and keeps whether in-app purchase is on.
        /// </summary>
        public async Task DetectStoreAppIAPFeatureAsync(string tag, IBackgroundTaskInstance taskInstance)
        {
            // Unlike the other calls here, this one does not check the status before parsing the
            // body.
            HttpResponse response = await HttpRequest.GetUrlAsync(await Nexus.CompleteUrlFromEndpoint(Nexus.Endpoint.StoreFeaturesEndpoint), tag);
            var features = await JsonHelper.DeserializeObjectAsync<Dictionary<string, bool>>(response.Body);
            // {"IAPEnabled": true} gives on; {"IAPEnabled": false}, {} or a null document gives
            // off.
            bool enabled = features != null && features.TryGetValue("IAPEnabled", out bool on) && on;
            ApplicationData.Current.LocalSettings.Values[IAPEnabledSettingName] = enabled;
            Log.LogInformation("{0}: in-app purchase {1}", tag, enabled ? "on" : "off");
        }
    }
}
