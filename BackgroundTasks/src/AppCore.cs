/*
 * Gives the background tasks a read-only view of the maps app. StandardApp.Current leads through
 * AppModel, AppSettings, AppConfig and FeatureConfig to values that are read from the app's local
 * settings on every access, so a setting changed between two calls is seen at once. A missing or
 * mistyped value falls back to false or Disabled. LiveTile writes one notification showing a
 * position to the application's tile, or clears the tile.
 */
namespace DataTypes
{
    public enum LocationCrowdsourceState
    {
        Disabled,
        Enabled
    }
}

namespace AppCore
{
    using System;
    using DataTypes;
    using Windows.Data.Xml.Dom;
    using Windows.Devices.Geolocation;
    using Windows.Storage;
    using Windows.UI.Notifications;

    /// <summary>
    /// The maps app, as far as the background tasks see it: its model reads the app's local settings.
    /// </summary>
    public sealed class StandardApp
    {
        /// <summary>
        /// One shared instance; its Model is created once, together with it.
        /// </summary>
        public static StandardApp Current { get; } = new StandardApp();

        public AppModel Model { get; } = new AppModel();
    }

    public sealed class AppModel
    {
        /// <summary>
        /// A missing value, or one that is not a bool, gives false, so the feature stays off unless
        /// the setting is stored.
        /// </summary>
        public bool IsLocationCrowdsourcingAvailable => ApplicationData.Current.LocalSettings.Values[nameof(IsLocationCrowdsourcingAvailable)] as bool? ?? false;

        public AppSettings Settings { get; } = new AppSettings();

        public AppConfig Config { get; } = new AppConfig();
    }

    public sealed class AppSettings
    {
        /// <summary>
        /// The state is stored as text; a value that is not a string, or that does not parse, gives
        /// Disabled.
        /// </summary>
        public LocationCrowdsourceState LocationCrowdsourceState =>
            Enum.TryParse(ApplicationData.Current.LocalSettings.Values[nameof(LocationCrowdsourceState)] as string, out LocationCrowdsourceState state)
                ? state : LocationCrowdsourceState.Disabled;
    }

    public sealed class AppConfig
    {
        public FeatureConfig FeatureConfig { get; } = new FeatureConfig();
    }

    public sealed class FeatureConfig
    {
        public bool AppLiveTileEnabled => ApplicationData.Current.LocalSettings.Values[nameof(AppLiveTileEnabled)] as bool? ?? false;
    }

    public static class LiveTile
    {
        /// <summary>
        /// Puts one notification on the tile that shows the position.
        /// </summary>
        public static void SendTileUpdate(BasicGeoposition position)
        {
            var content = new XmlDocument();
            // {0:F5} gives five decimals, so 47.6062 becomes 47.60620; string.Format uses the
            // current culture here, so the decimal separator follows it.
            content.LoadXml(string.Format(
                "<tile><visual><binding template=\"TileMedium\"><text>{0:F5}, {1:F5}</text></binding></visual></tile>",
                position.Latitude, position.Longitude));

            var updater = TileUpdateManager.CreateTileUpdaterForApplication();
            // Clearing first leaves this notification as the only one on the tile.
            updater.Clear();
            updater.Update(new TileNotification(content));
        }

        public static void ClearTile()
        {
            TileUpdateManager.CreateTileUpdaterForApplication().Clear();
        }
    }
}

namespace AppCore.Common
{
    public static class Helper
    {
        public static string AppVersionString => typeof(Helper).Assembly.GetName().Version.ToString();
    }
}
