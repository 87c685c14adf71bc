/*
 * Tests the two tile tasks: TileUpdateTask2 fills the tile from the spotlight document, and
 * TileUpdateTask fills it from deals while also updating store feature settings. After each run,
 * the tests check the notifications held by TileUpdater, the local settings and the log.
 * ShowOnTile places a tagged notification beforehand so a test can tell whether a run kept or
 * cleared the tile.
 */
using Windows.Data.Xml.Dom;
using Windows.System.Profile;
using Windows.UI.Notifications;

namespace Tests
{
    public sealed class TileTasksTests : WithStoreService
    {
        /// <summary>
        /// Puts a minimal tile with the given tag on the tile, standing for content a run should
        /// keep or remove.
        /// </summary>
        private static void ShowOnTile(string tag)
        {
            var content = new XmlDocument();
            content.LoadXml("<tile/>");
            TileUpdateManager.CreateTileUpdaterForApplication().Update(new TileNotification(content) { Tag = tag });
        }

        [Fact]
        public async Task SpotlightTileShowsTheSpotlightProducts()
        {
            // The served document is read from the stubs folder, four levels above the test output
            // folder.
            Serve("LiveTileEndpoint", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/StoreService/content/LiveTileEndpoint.json")));
            var instance = await Run("TileUpdateTask2");

            var tile = TileUpdater.Notifications;
            Assert.True(instance.Completed.IsCompleted);
            // One notification per spotlight product, in document order, each tagged with its
            // product id.
            Assert.Equal(new[] { "9WZDNCRFJ3TJ", "9NBLGGH4R315" }, tile.Select(n => n.Tag));
            Assert.All(tile, n => Assert.Equal(new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero), n.ExpirationTime));
            Assert.Contains("src=\"https://img.example.com/trail/spotlight.png\"", tile[0].Content.GetXml());
            Assert.Contains("src=\"https://img.example.com/trail/logo150.png\"", tile[0].Content.GetXml());
            Assert.Contains("<binding template=\"TileSquare150x150Text02\"><image placement=\"background\" src=\"https://img.example.com/chess/tile150.png\"", tile[1].Content.GetXml());
            Assert.Contains("<text><![CDATA[Pocket Chess]]></text><text><![CDATA[$1.99]]></text>", tile[1].Content.GetXml());
        }

        [Fact]
        public async Task SpotlightTileStaysAsItWasWhenThereIsNoSpotlight()
        {
            ShowOnTile("before");
            // This document holds only a product count and no products. The run must still
            // complete without touching the tile.
            Serve("LiveTileEndpoint", "[{\"Path\":\"/pages/livetile\",\"Payload\":{\"Properties\":{\"NumberOfProductsToShowOnLiveTile\":\"2\"}}}]");
            Assert.True((await Run("TileUpdateTask2")).Completed.IsCompleted);
            // An empty document, and then a stopped service, must also complete and leave the
            // "before" notification alone.
            Serve("LiveTileEndpoint", "");
            Assert.True((await Run("TileUpdateTask2")).Completed.IsCompleted);
            service.Dispose();
            Assert.True((await Run("TileUpdateTask2")).Completed.IsCompleted);
            Assert.Equal("before", Assert.Single(TileUpdater.Notifications).Tag);
        }

        [Fact]
        public async Task DealsTileShowsTheDealsAndItsCompanionsDoTheirWork()
        {
            // Twelve deals are served, deal1 to deal12, but only deal1 to deal10 are expected on
            // the tile, in the order served.
            Serve("DealsEndpoint", "[" + string.Join(",", Enumerable.Range(1, 12).Select(i => $"{{\"ProductId\":\"deal{i}\",\"Title\":\"Deal {i}\",\"DisplayPrice\":\"$1\"}}")) + "]");
            Serve("StoreFeaturesEndpoint", "{\"IAPEnabled\":true}");
            // Demo mode is set only around the run and reset straight after, since it is static
            // and would otherwise carry into later tests.
            RetailInfo.IsDemoModeEnabled = true;
            var instance = await Run("TileUpdateTask");
            RetailInfo.IsDemoModeEnabled = false;

            Assert.True(instance.Completed.IsCompleted);
            Assert.Equal(Enumerable.Range(1, 10).Select(i => "deal" + i), TileUpdater.Notifications.Select(n => n.Tag));
            Assert.Equal(true, Values["IsReturningUserOnNextLaunch"]);
            Assert.Equal(true, Values["StoreAppIAPEnabled"]);
            // The companion work is expected to log a Warning mentioning Forbidden.
            Assert.Contains(log.Lines, line => line.StartsWith("Warning") && line.Contains("Forbidden"));

            Serve("StoreFeaturesEndpoint", "{\"IAPEnabled\":false}");
            // This run, with demo mode off and IAP disabled, must leave the returning-user flag
            // unset and store false for IAP.
            await Run("TileUpdateTask");
            Assert.Null(Values["IsReturningUserOnNextLaunch"]);
            Assert.Equal(false, Values["StoreAppIAPEnabled"]);
        }

        [Fact]
        public async Task DealsTileIsClearedOnAnUpgradeOnly()
        {
            Serve("StoreFeaturesEndpoint", "{}");
            // The stored version matches the tasks' assembly version, so this run is not an
            // upgrade and the "campaign" tile stays.
            Values["DealLiveTileAppVersion"] = typeof(WinStoreTasks.MODiscoveryTask).Assembly.GetName().Version.ToString();
            ShowOnTile("campaign");
            await Run("TileUpdateTask");
            Assert.Single(TileUpdater.Notifications);

            // A different stored version counts as an upgrade, so the run clears the tile. With an
            // empty features document and no deals served, nothing replaces it.
            Values["DealLiveTileAppVersion"] = "0.9";
            await Run("TileUpdateTask");
            Assert.Empty(TileUpdater.Notifications);
        }
    }
}
