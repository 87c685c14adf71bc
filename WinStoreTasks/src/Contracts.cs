/*
 * Plain data contracts for store-service JSON in three versioned namespaces. V2's
 * ProductSpotlight, which DealLiveTile reads from the deals response, holds its images as V3
 * ImageItems. V1 holds a response item whose payload is typed as object, and a manifest of named
 * properties. None of these types has logic; they only carry fields.
 */
using System;
using System.Collections.Generic;
using Microsoft.Marketplace.Storefront.Contracts.V2;
using Microsoft.Marketplace.Storefront.Contracts.V3;

namespace Microsoft.Marketplace.Storefront.Contracts.V1
{
    /// <summary>
    /// One item of the live tile endpoint's response; its payload is a JSON document.
    /// </summary>
    public sealed class ResponseItem
    {
        public string Path { get; set; }
        public DateTime ExpiryUtc { get; set; }
        /// <summary>
        /// Typed as object, so the payload keeps whatever shape the deserializer gives it.
        /// </summary>
        public object Payload { get; set; }
    }

    public sealed class Manifest
    {
        public Dictionary<string, object> Properties { get; set; }
    }
}

namespace Microsoft.Marketplace.Storefront.Contracts.V2
{
    public sealed class SpotlightList
    {
        public List<ProductSpotlight> Items { get; set; }
    }

    public sealed class ProductSpotlight
    {
        public string ProductId { get; set; }
        public string Title { get; set; }
        public string DisplayPrice { get; set; }
        public string SpotlightDescription { get; set; }
        public ImageItem SpotlightImage { get; set; }
        public List<ImageItem> Images { get; set; }
    }
}

namespace Microsoft.Marketplace.Storefront.Contracts.V3
{
    public sealed class ImageItem
    {
        public string ImageType { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Uri Url { get; set; }
    }
}
