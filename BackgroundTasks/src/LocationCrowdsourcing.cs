/*
 * Reads the device position through the Windows geolocation APIs for three uses. GeofenceManager
 * keeps one 500 m geofence with a fixed id centred on the current position. ActiveLocationTracing
 * traces one fresh position. LocationHistoryTracing traces each history position newer than the
 * last one it traced, and keeps that time in local settings, so successive calls trace each
 * history point at most once.
 */
namespace LocationCrowdsourcing
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Instrumentation;
    using Windows.Devices.Geolocation;
    using Windows.Devices.Geolocation.Geofencing;
    using Windows.Storage;

    public static class GeofenceManager
    {
        // MapsBackgroundTask looks for this id in the geofence reports.
        internal const string LocationCrowdsourceGeofenceId = "LocationCrowdsourceGeofence";
        /// <summary>
        /// Radius in metres, the unit Geocircle takes.
        /// </summary>
        private const double LocationCrowdsourceGeofenceRadius = 500;

        /// <summary>
        /// Replaces the crowdsourcing geofence by a circle around the device's current position.
        /// </summary>
        public static async Task CreateLocationCrowdsourceGeofence()
        {
            // The position is fetched before the monitor is touched, so if this await throws, the
            // old geofence stays in place.
            Geoposition geoposition = await new Geolocator().GetGeopositionAsync();
            var geofences = GeofenceMonitor.Current.Geofences;

            // ToList copies the matches first, because removing from the collection while
            // enumerating it would fail; removing them all means the Add below meets no geofence
            // with that id.
            foreach (var geofence in geofences.Where(g => g.Id == LocationCrowdsourceGeofenceId).ToList())
            {
                geofences.Remove(geofence);
            }

            geofences.Add(new Geofence(LocationCrowdsourceGeofenceId, new Geocircle(geoposition.Coordinate.Point.Position, LocationCrowdsourceGeofenceRadius)));
        }
    }

    public sealed class ActiveLocationTracing
    {
        /// <summary>
        /// Takes a fresh position and traces it.
        /// </summary>
        public async Task Trace()
        {
            Geoposition geoposition = await new Geolocator().GetGeopositionAsync();
            BasicGeoposition position = geoposition.Coordinate.Point.Position;
            MapsEventSource.Log.TraceActiveLocation(position.Latitude, position.Longitude);
        }
    }

    public static class LocationHistoryTracing
    {
        private const string LastTraceTimeSettingName = "LocationHistoryLastTraceTime";

        /// <summary>
        /// Traces the device's positions since the last trace, and remembers the newest one's time.
        /// </summary>
        public static async Task Trace()
        {
            var values = ApplicationData.Current.LocalSettings.Values;
            // Without a stored time, MinValue asks for all the history the system holds.
            DateTimeOffset lastTraceTime = values[LastTraceTimeSettingName] as DateTimeOffset? ?? DateTimeOffset.MinValue;

            var positions = await Geolocator.GetGeopositionHistoryAsync(lastTraceTime);
            // The strict > drops a point stamped exactly at the stored time, which was traced last
            // run; sorting oldest first lets the stored time only move forward.
            foreach (var geoposition in positions.Where(p => p.Coordinate.Timestamp > lastTraceTime).OrderBy(p => p.Coordinate.Timestamp))
            {
                BasicGeoposition position = geoposition.Coordinate.Point.Position;
                MapsEventSource.Log.TraceLocationHistory(position.Latitude, position.Longitude, geoposition.Coordinate.Timestamp.ToString("o"));
                // Saving after each point keeps progress made before a failure. Points at t1 < t2
                // < t3 leave t3 stored, and the next call skips all three.
                values[LastTraceTimeSettingName] = geoposition.Coordinate.Timestamp;
            }
        }
    }
}
