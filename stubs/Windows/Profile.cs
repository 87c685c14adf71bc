// Stand-in for Windows.System.Profile: what the device tells of itself.
namespace Windows.System.Profile
{
    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public static class RetailInfo
    {
        /// <summary>Whether the device is in retail demo mode; the system side sets it.</summary>
        public static bool IsDemoModeEnabled { get; set; }
    }

    public sealed class AnalyticsVersionInfo
    {
        public string DeviceFamily => "Windows.Desktop";

        /// <summary>The OS version, packed as the system does: four 16-bit parts in one number.</summary>
        public string DeviceFamilyVersion
        {
            get
            {
                Version version = Environment.OSVersion.Version;
                return (((ulong)version.Major << 48) | ((ulong)version.Minor << 32) | ((ulong)(ushort)version.Build << 16) | (ushort)version.Revision).ToString();
            }
        }
    }
}
