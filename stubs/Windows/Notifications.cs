// Stand-in for Windows.UI.Notifications and Windows.Data.Xml.Dom: keeps what the app's tile shows.
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private readonly global::System.Xml.XmlDocument document = new global::System.Xml.XmlDocument();

        public void LoadXml(string xml) => document.LoadXml(xml);

        public string GetXml() => document.OuterXml;
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public sealed class TileNotification
    {
        public TileNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
        public DateTimeOffset? ExpirationTime { get; set; }
        public string Tag { get; set; }
    }

    public sealed class TileUpdater
    {
        private static readonly List<TileNotification> Shown = new List<TileNotification>();

        /// <summary>What the tile shows now, oldest first.</summary>
        public static IReadOnlyList<TileNotification> Notifications
        {
            get { lock (Shown) { return Shown.ToList(); } }
        }

        /// <summary>Adds a notification to the tile's queue; one with the same tag is replaced.</summary>
        public void Update(TileNotification notification)
        {
            lock (Shown)
            {
                Shown.RemoveAll(n => n.Tag != null && n.Tag == notification.Tag);
                Shown.Add(notification);
            }
        }

        public void Clear()
        {
            lock (Shown) { Shown.Clear(); }
        }
    }

    public static class TileUpdateManager
    {
        public static TileUpdater CreateTileUpdaterForApplication() => new TileUpdater();
    }
}
