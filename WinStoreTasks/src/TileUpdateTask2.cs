/*
 * Builds live tile content in a background task. It resolves the live tile endpoint, downloads a
 * JSON list of response items and picks out a spotlight entry and a live tile entry. It then turns
 * up to a manifest-set number of spotlight products into tile templates and hands them to
 * LiveTileUpdate. Control runs OnRun, UpdateCustomTileAsync, GetSpotlightItems,
 * GenerateLiveTileData and then GenerateTileTemplates, with the image pickers choosing URLs for
 * each product. No instance state is kept between steps, and values move only through return
 * values.
 */
using Microsoft.Marketplace.Storefront.Contracts.V1;
using Microsoft.Marketplace.Storefront.Contracts.V2;
using Microsoft.Marketplace.Storefront.Contracts.V3;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using WinStore.Helpers;
using WinStore.Instrumentation;
using WinStore.LiveTile;
using WinStore.Network;

namespace WinStoreTasks
{
    internal sealed class TileUpdateTask2 : IBackgroundTask
    {
        /// <summary>
        /// The platform calls this entry point, which hands off to the async OnRun without awaiting
        /// it, so the deferral taken there is what keeps the task alive after this method returns.
        /// </summary>
        void IBackgroundTask.Run(IBackgroundTaskInstance taskInstance)
        {
            OnRun(taskInstance);
        }

        private async void OnRun(IBackgroundTaskInstance taskInstance)
        {
            // The deferral must be taken before the first await; otherwise the task can be ended
            // once Run returns while the download is still pending.
            var deferral = taskInstance.GetDeferral();
            Log.LogInformation("LiveTile: TileUpdateTask fired");

            // read the homespotlight to create the live tile
            try
            {
                // Exceptions from the whole chain surface here and are logged by the catch below,
                // including the ArgumentNullException raised for an empty or 204 body.
                await UpdateCustomTileAsync();
                UpdateBadge();
            }
            catch (Exception ex)
            {
                Log.LogExceptionCatch(ex, "LiveTile: Failed to run TileUpdateTask. ");
                deferral.Complete();
            }

            Log.LogInformation("LiveTile: TileUpdateTask completed");
            deferral.Complete();
        }

        private void UpdateBadge()
        {
        }

        private async Task UpdateCustomTileAsync()
        {
            // The full URL is resolved before any request is made, and logging it lets a tile be
            // matched to its source.
            string endpoint = await Nexus.CompleteUrlFromEndpoint(Nexus.Endpoint.LiveTileEndpoint);
            Log.LogInformation("LiveTile: endpoint: {0}", endpoint);
            IEnumerable<LiveTileTemplate> livetiles = await GetSpotlightItems(endpoint);
            await LiveTileUpdate.UpdateTileAsync(livetiles);
        }

        /// <summary>
        /// Get the spotlight items
        /// </summary>
        private async Task<IEnumerable<LiveTileTemplate>> GetSpotlightItems(string endpointUrl)
        {
            // data stays empty when the service answers 204 No Content, and GenerateLiveTileData
            // then rejects it by throwing.
            string data = string.Empty;
            Exception exception = null;
            HttpResponse response = null;
            try
            {
                // Request errors are captured rather than thrown so they can be logged with the
                // URL, and this path returns null instead of failing the task.
                response = await HttpRequest.GetUrlAsync(endpointUrl, "LiveTileUpdate");
            }
            catch(Exception ex)
            {
                exception = ex;
            }

            if (exception == null)
            {
                Log.LogInformation("LiveTile: Get response for live tile endpoint: {0}", response.StatusCode);
                if(response.StatusCode != System.Net.HttpStatusCode.NoContent)
                    data = response.Body;
            }

            if (exception != null)
            {
                Log.LogExceptionCatch(exception, "LiveTile: Failed to get data from network: {0}", endpointUrl);
                return null;
            }

            return await GenerateLiveTileData(data);
        }

        /// <summary>
        /// Finds one spotlight entry and one live tile entry by path in the downloaded JSON array,
        /// then parses each payload as its own JSON document. Errors inside the try are logged and
        /// yield null, so only the empty-input check throws to the caller.
        /// </summary>
        private async Task<IEnumerable<LiveTileTemplate>> GenerateLiveTileData(string data)
        {
            // This check sits outside the try, so an empty body reaches OnRun instead of being
            // swallowed by the catch below.
            if (string.IsNullOrEmpty(data))
            {
                throw Log.LogExceptionThrow(new ArgumentNullException("data"));
            }

            try
            {
                List<ResponseItem> responseItems = await JsonHelper.DeserializeObjectAsync<List<ResponseItem>>(data);
                ResponseItem spotlightitem = null;
                ResponseItem livetileitem = null;
                DateTime expiryUtc = new DateTime();

                Log.LogInformation("LiveTile: Response item count {0}", responseItems?.Count);

                // When several items match the same path text, the last match wins, and expiryUtc
                // comes from the last live tile match.
                foreach (var item in responseItems)
                {
                    if (item.Path.IndexOf("HomeSpotlight", StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        spotlightitem = item;
                    }

                    if (item.Path.IndexOf("livetile", StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        livetileitem = item;
                        expiryUtc = item.ExpiryUtc;
                    }
                }

                // Payload is itself JSON, so it is turned back into a string and parsed a second
                // time; a missing spotlight or live tile item ends in the catch below.
                SpotlightList spotlightList = await JsonHelper.DeserializeObjectAsync<SpotlightList>(spotlightitem.Payload.ToString());

                Manifest liveManifest = await JsonHelper.DeserializeObjectAsync<Manifest>(livetileitem.Payload.ToString());

                int actualNumber = 0;
                if (spotlightList.Items != null)
                {
                    actualNumber = spotlightList.Items.Count;
                }

                int numberOfProductsToShowOnLiveTile = 0;

                // The manifest value can lower the tile count but cannot raise it. With 3
                // spotlight items, "5" becomes 3, "2" stays 2 and a non-numeric value falls back
                // to all 3. A negative number is kept and yields no templates.
                if (!int.TryParse(liveManifest.Properties["NumberOfProductsToShowOnLiveTile"].ToString(), out numberOfProductsToShowOnLiveTile)
                    || numberOfProductsToShowOnLiveTile > actualNumber)
                {
                    numberOfProductsToShowOnLiveTile = actualNumber;
                }

                return GenerateTileTemplates(spotlightList, numberOfProductsToShowOnLiveTile, expiryUtc);
            }
            catch (Exception ex)
            {
                Log.LogExceptionCatch(ex, "LiveTile: Failed to deserialize json for Homespotlight");
            }

            return null;
        }

        /// <summary>
        /// Builds one template per product in list order and stops once the requested count is
        /// reached, so the first N spotlight products fill the tile.
        /// </summary>
        private IEnumerable<LiveTileTemplate> GenerateTileTemplates(
            SpotlightList spotlightList, int NumberOfProductsToShowOnLiveTile, DateTime expiryUtc)
        {
            Log.LogInformation("LiveTile: Generate tile template for {0} products", NumberOfProductsToShowOnLiveTile);
            List<LiveTileTemplate> tileTemplates = new List<LiveTileTemplate>();
            int count = 0;
            foreach (ProductSpotlight productSpotlight in spotlightList.Items)
            {
                if (count >= NumberOfProductsToShowOnLiveTile)
                {
                    break;
                }

                ++count;

                LiveTileTemplate tileTemplate = new LiveTileTemplate();
                // The logo is looked up for every product and used as the wide and large icon
                // whichever template branch runs below.
                string largeSquareLogoImage = GetLargeSquareLogoImage(productSpotlight.Images);
                string title = GenerateXmlString(productSpotlight.Title);
                string subtitle = GenerateXmlString(productSpotlight.DisplayPrice);
                string description = GenerateXmlString(productSpotlight.SpotlightDescription);
                // A dedicated spotlight image fills all three sizes with the image template.
                // Without one, the text template is used and only the medium size gets a
                // background, the largest square tile image.
                if (productSpotlight.SpotlightImage != null)
                {
                    tileTemplate.TileType = TileTemplateType.TileSquareImage;
                    tileTemplate.MediumBackgroundImage
                        = productSpotlight.SpotlightImage.Url.ToString();
                    tileTemplate.WideBackgroundImage
                        = productSpotlight.SpotlightImage.Url.ToString();
                    tileTemplate.LargeBackgroundImage
                        = productSpotlight.SpotlightImage.Url.ToString();
                }
                else
                {
                    tileTemplate.TileType = TileTemplateType.TileSquare150x150Text02;
                    tileTemplate.MediumBackgroundImage
                        = this.GetLargeSquareTileImage(productSpotlight.Images);
                }

                tileTemplate.MediumTitle = title;
                tileTemplate.MediumSubText = subtitle;
                tileTemplate.WideIcon = largeSquareLogoImage;
                tileTemplate.WideTitle = title;
                tileTemplate.WideSubText = subtitle;
                tileTemplate.LargeIcon = largeSquareLogoImage;
                tileTemplate.LargeTitle = title;
                tileTemplate.LargeSubText = subtitle;
                tileTemplate.LargeDescription = description;
                // Every template shares the expiry read from the live tile item in the response.
                tileTemplate.ExpiryUtc = expiryUtc;
                tileTemplate.ProductId = productSpotlight.ProductId;
                tileTemplates.Add(tileTemplate);
            }

            Log.LogInformation("LiveTile: Generated {0} tile templates", tileTemplates.Count);

            return tileTemplates;
        }

        /// <summary>
        /// Wraps text in an XML CDATA section so that characters such as &lt; and &amp; in titles,
        /// prices or descriptions are read by an XML parser as text, not markup.
        /// </summary>
        private string GenerateXmlString(string str)
        {
            return "<![CDATA[" + str + "]]>";
        }

        /// <summary>
        /// Returns the URL of the largest square image whose type is "tile", ignoring case, or an
        /// empty string when none qualifies. For example, tile images of 150x150, 310x150 and
        /// 310x310 yield the 310x310 one. Because the comparison is strict and lastSize starts at
        /// 0, the first of equally sized images wins and zero-height images are never picked.
        /// </summary>
        private string GetLargeSquareTileImage(IList<ImageItem> images)
        {
            string imageUrl = string.Empty;
            int lastSize = 0;
            foreach (ImageItem image in images)
            {
                if (image.ImageType.Equals("tile", StringComparison.OrdinalIgnoreCase)
                    && image.Width == image.Height && lastSize < image.Height)
                {
                    imageUrl = image.Url.ToString();
                    lastSize = image.Height;
                }
            }

            return imageUrl;
        }

        /// <summary>
        /// Uses the same selection as GetLargeSquareTileImage but for images of type "Logo". When
        /// nothing qualifies, the empty string is what gets stored as the wide and large icon.
        /// </summary>
        private string GetLargeSquareLogoImage(IList<ImageItem> images)
        {
            string imageUrl = string.Empty;
            int lastSize = 0;
            foreach (ImageItem image in images)
            {
                if (image.ImageType.Equals("Logo", StringComparison.OrdinalIgnoreCase)
                    && image.Width == image.Height && lastSize < image.Height)
                {
                    imageUrl = image.Url.ToString();
                    lastSize = image.Height;
                }
            }

            return imageUrl;
        }
    }
}
