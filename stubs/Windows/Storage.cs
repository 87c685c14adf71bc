// Stand-in for Windows.Storage: the app's local settings, kept in memory.
using System.Collections.Concurrent;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        public ApplicationDataContainerSettings Values { get; } = new ApplicationDataContainerSettings();
    }

    /// <summary>As on the system, a missing key reads as null.</summary>
    public sealed class ApplicationDataContainerSettings : ConcurrentDictionary<string, object>
    {
        public new object this[string key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }

        public bool Remove(string key) => TryRemove(key, out _);
    }
}
