/*
 * Defines the maps tasks' tracing. MapsEventSource writes numbered events under the source name
 * Maps-BackgroundTasks. DevicePowerHelper counts background task runs per UTC day in two local
 * settings, so the count survives process restarts. It traces a day's count only when the first
 * run of a later day is seen, so a day with no later run is never traced.
 */
namespace Instrumentation
{
    using System;
    using System.Diagnostics.Tracing;
    using Windows.Storage;

    /// <summary>
    /// The maps background tasks' events.
    /// </summary>
    [EventSource(Name = "Maps-BackgroundTasks")]
    public sealed class MapsEventSource : EventSource
    {
        /// <summary>
        /// The one instance all callers write through; each Event attribute's id must match the id
        /// passed to WriteEvent in that method.
        /// </summary>
        public static readonly MapsEventSource Log = new MapsEventSource();

        [Event(1)]
        public void TraceBackgroundTaskStart(string taskName) { WriteEvent(1, taskName); }

        [Event(2)]
        public void TraceBackgroundTaskStop(string taskName) { WriteEvent(2, taskName); }

        [Event(3, Level = EventLevel.Warning)]
        public void TraceBackgroundTaskCancelled(string taskName, string reason) { WriteEvent(3, taskName, reason); }

        [Event(4, Level = EventLevel.Error)]
        public void TraceBackgroundTaskRegistrationException(string message) { WriteEvent(4, message); }

        [Event(5, Level = EventLevel.Warning)]
        public void TraceBackgroundTaskRegistrationBlocked(string message) { WriteEvent(5, message); }

        [Event(6)]
        public void TraceLocationCrowdsourceGeofenceHit() { WriteEvent(6); }

        [Event(7)]
        public void TraceActiveLocation(double latitude, double longitude) { WriteEvent(7, latitude, longitude); }

        [Event(8)]
        public void TraceLocationHistory(double latitude, double longitude, string timestamp) { WriteEvent(8, latitude, longitude, timestamp); }

        [Event(9)]
        public void TracePowerUsageMetrics(string day, int backgroundTaskRuns) { WriteEvent(9, day, backgroundTaskRuns); }
    }

    /// <summary>
    /// The power usage metric: the count of background task runs in the current day.
    /// </summary>
    public static class DevicePowerHelper
    {
        private const string DaySettingName = "PowerUsageMetricsDay";
        private const string CountSettingName = "PowerUsageMetricsBackgroundTaskRuns";

        /// <summary>
        /// Counts this run; the first run on a new day traces the last day's count and starts again.
        /// </summary>
        public static void CheckForPowerUsageMetricsReset()
        {
            var values = ApplicationData.Current.LocalSettings.Values;
            // The day is taken in UTC, so days roll over at UTC midnight; the fixed-width format
            // makes string equality a same-day test.
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            string day = values[DaySettingName] as string;
            // A missing or non-int count starts at 0.
            int count = values[CountSettingName] as int? ?? 0;

            if (day != today)
            {
                // The day is null on the first run ever, or if the setting is not a string, so no
                // empty day is traced.
                if (day != null)
                {
                    MapsEventSource.Log.TracePowerUsageMetrics(day, count);
                }

                values[DaySettingName] = today;
                // Example: stored day D with count 7, first run on a later day E: traces (D, 7),
                // stores E, and the count restarts.
                count = 0;
            }

            // This run is counted after any reset, so the first run of a day stores 1.
            values[CountSettingName] = count + 1;
        }
    }
}
